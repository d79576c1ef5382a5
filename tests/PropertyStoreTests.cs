/*
 * Checks the store through its .NET interface against the files in a test folder. Covered are one
 * open store per name, typed creation, the name rules, loading another store's files, corrupt
 * files, retries on a file held open elsewhere, values per path with expiry, aggregation and
 * deletion. Each test gets its own folder and store from StoreTest, and other stores opened on
 * that folder read what Store wrote.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Lannetra.Components.PropertyStore.Tests
{
	public class PropertyStoreTests : StoreTest
	{
		/// <summary>
		/// An enum member names a property by its text, so Names.Described is kept in Described.ps.
		/// </summary>
		private enum Names
		{
			Described,
		}

		[Fact]
		public void CreateInstance_GivesOneOpenStoreForAName_UntilItIsDisposed()
		{
			string name = Guid.NewGuid().ToString();
			IPropertyStore store = PropertyStoreFactory.CreateInstance(name, Folder);
			Assert.Same(store, PropertyStoreFactory.CreateInstance(name, Folder));
			Assert.Equal(name, store.Name);

			// After Dispose the store refuses any use, and the factory opens a new one under the
			// same name.
			store.Dispose();

			Assert.Throws<ObjectDisposedException>(() => store.GetProperty("X"));
			using IPropertyStore reopened = PropertyStoreFactory.CreateInstance(name, Folder);
			Assert.NotSame(store, reopened);
		}

		[Fact]
		public void CreateProperty_WritesATypedFile_AndGivesNullWhenItExists()
		{
			Assert.Equal(typeof(bool), Store.CreateProperty("B", true).PropertyType);
			Assert.Equal(typeof(int), Store.CreateProperty("I", 1).PropertyType);
			Assert.Equal(typeof(string), Store.CreateProperty("S", "s").PropertyType);
			Assert.Equal(typeof(Version), Store.CreateProperty("V", new Version(1, 2)).PropertyType);
			IProperty described = Store.CreateProperty(Names.Described, PropertyValue.Create("a", 5, "five", TimeSpan.FromHours(1)));

			Assert.Equal(5, (int)described.GetValue("a"));
			Assert.True(File.Exists(FileOf("Described")));
			// CreateProperty gives null for an existing file, whether this store or another one on
			// the folder wrote it.
			Assert.Null(Store.CreateProperty("B", false));
			using IPropertyStore other = OpenStore();
			Assert.Null(other.CreateProperty("B", false));
		}

		[Fact]
		public void PropertyNames_MustBeFileNames()
		{
			// A null name throws ArgumentNullException; "", "a/b" and "a\0b" fail as file names
			// with ArgumentException.
			Assert.Throws<ArgumentNullException>(() => Store.CreateProperty((string)null, 1));
			Assert.Throws<ArgumentException>(() => Store.CreateProperty("", 1));
			Assert.Throws<ArgumentException>(() => Store.GetOrCreateProperty("a/b", 1));
			Assert.Throws<ArgumentException>(() => Store.GetProperty("a\0b"));
		}

		[Fact]
		public void GetProperty_LoadsAFileOfAnotherStore_OrGivesNull()
		{
			using (IPropertyStore other = OpenStore())
			{
				other.GetOrCreateProperty(Names.Described, new Version(1, 2));
			}

			IProperty property = Store.GetProperty(Names.Described);

			Assert.Equal(typeof(Version), property.PropertyType);
			Assert.Equal(new Version(1, 2), (Version)property.GetValue());
			Assert.Null(Store.GetProperty("Missing"));
		}

		[Fact]
		public void GetOrCreateProperty_KeepsAnExistingFile_ElseCreatesIt()
		{
			using (IPropertyStore other = OpenStore())
			{
				other.GetOrCreateProperty("Existing", "kept");
			}
			// An empty file is no XML, so GetOrCreateProperty is expected to replace it with the
			// default 6.
			File.WriteAllText(FileOf("Empty"), "");

			IProperty existing = Store.GetOrCreateProperty("Existing", 5);
			IProperty created = Store.GetOrCreateProperty(Names.Described, 5);
			IProperty empty = Store.GetOrCreateProperty("Empty", 6);

			// The existing file keeps its String type although the default given is an Int32.
			Assert.Equal(typeof(string), existing.PropertyType);
			Assert.Equal("kept", (string)existing.GetValue());
			Assert.Equal(5, (int)created.GetValue());
			Assert.Equal(6, (int)empty.GetValue());
		}

		[Fact]
		public void CorruptFile_IsReportedByGetPropertyAndGetValue_AndRebuiltByGetOrCreateAndSetValue()
		{
			IProperty set = Store.CreateProperty("Set", 1);
			IProperty read = Store.CreateProperty("Read", 1);
			foreach (string name in new[] { "Load", "Set", "Read", "GetOrCreate" })
			{
				File.WriteAllText(FileOf(name), "no xml");
			}

			// GetProperty and GetValue report the corrupt file, while GetOrCreateProperty and
			// SetValue write a new one.
			Assert.StartsWith("Unable to load ps file", Assert.Throws<Exception>(() => Store.GetProperty("Load")).Message);
			Assert.StartsWith("Unable to load ps file", Assert.Throws<Exception>(() => read.GetValue()).Message);
			Assert.NotNull(Store.GetOrCreateProperty("GetOrCreate", 7));
			Assert.True(set.SetValue(null, 2));

			// The store's watcher may detach the objects for the deleted files, so another store reads.
			using IPropertyStore other = OpenStore();
			Assert.Equal(7, (int)other.GetProperty("GetOrCreate").GetValue());
			Assert.Equal(2, (int)other.GetProperty("Set").GetValue());
		}

		[Fact]
		public async Task SetValue_OnAFileHeldByAnotherOpen_IsRetriedUntilItIsReleased_ElseFails()
		{
			IProperty property = Store.CreateProperty("Held", 1);
			Task<bool> setting;

			// FileShare.None blocks every other open of the file until the stream is disposed.
			using (new FileStream(FileOf("Held"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
			{
				// The first SetValue is expected to return false while the file is held; the one
				// started on another task must still be waiting after 200 ms and succeed once the
				// stream is released.
				Assert.False(property.SetValue(null, 3));
				setting = Task.Run(() => property.SetValue(null, 2));
				Thread.Sleep(200);
				Assert.False(setting.IsCompleted);
			}

			Assert.True(await setting);
			Assert.Equal(2, (int)property.GetValue());
		}

		[Fact]
		public void SetValue_ForEachType_IsReadBackAtItsPath_UntilItExpires()
		{
			IProperty b = Store.CreateProperty("B", false);
			IProperty i = Store.CreateProperty("I", 0);
			IProperty s = Store.CreateProperty("S", "");
			IProperty v = Store.CreateProperty("V", new Version(0, 0));

			Assert.True(b.SetValue("p", true));
			Assert.True(i.SetValue("p", -3));
			// Characters special to XML must round-trip as element text.
			Assert.True(s.SetValue("p", "text <&>"));
			Assert.True(v.SetValue("p", new Version(1, 2, 3)));
			Assert.True(i.SetValue(PropertyValue.Create("e", 9, null, TimeSpan.FromMilliseconds(300))));

			Assert.True((bool)b.GetValue("p"));
			// The value without a path is still the false given to CreateProperty; values at other
			// paths are separate.
			Assert.False((bool)b.GetValue());
			Assert.Equal(-3, (int)i.GetValue("p"));
			Assert.Equal("text <&>", (string)s.GetValue("p"));
			Assert.Equal(new Version(1, 2, 3), (Version)v.GetValue("p"));
			Assert.Equal(9, (int)i.GetValue("e"));
			// The expiry of 300 ms has passed after 400 ms, so the read gives null.
			Thread.Sleep(400);
			Assert.Null(i.GetValue("e"));
			Assert.Null(i.GetValue("none"));
		}

		[Fact]
		public void GetAggregatedValue_CombinesTheValuesAtAndBelowAPath()
		{
			IProperty i = Store.CreateProperty("I", 1);
			i.SetValue("a", 2);
			i.SetValue("a/b", 3);
			i.SetValue("ab", 4);
			IProperty b = Store.CreateProperty("B", true);
			b.SetValue("a", false);
			IProperty s = Store.CreateProperty("S", "x");
			s.SetValue("a", "y");
			s.SetValue("a/b", "z");
			IProperty v = Store.CreateProperty("V", new Version(3, 0));
			v.SetValue("a", new Version(1, 10));
			v.SetValue("a/b", new Version(1, 9));

			// Over all, the sum is 1+2+3+4 = 10; under "a" only "a" and "a/b" count, 2+3 = 5,
			// since "ab" doesn't start with "a/".
			Assert.Equal(10, (int)i.GetAggregatedValue());
			Assert.Equal(5, (int)i.GetAggregatedValue("a"));
			// Any-true: the true without a path makes the whole true, but at and below "a" there
			// is only false.
			Assert.True((bool)b.GetAggregatedValue());
			Assert.False((bool)b.GetAggregatedValue("a"));
			Assert.Equal("y" + Environment.NewLine + "z", (string)s.GetAggregatedValue("a"));
			// Versions compare by number, so 1.10 beats 1.9 under "a", and 3.0 beats both over
			// all.
			Assert.Equal(new Version(3, 0), (Version)v.GetAggregatedValue());
			Assert.Equal(new Version(1, 10), (Version)v.GetAggregatedValue("a"));
			// No value at or below the path gives null rather than a zero sum.
			Assert.Null(i.GetAggregatedValue("none"));
		}

		[Fact]
		public void DeleteValue_ClearsAValue_AndDeleteRemovesTheFile()
		{
			IProperty property = Store.CreateProperty("D", 1);
			property.SetValue("p", 2);

			// Deleting values leaves the file in place; Delete removes the file and marks the
			// property invalid.
			Assert.True(property.DeleteValue());
			Assert.True(property.DeleteValue("p"));
			Assert.Null(property.GetValue());
			Assert.Null(property.GetValue("p"));
			Assert.True(File.Exists(FileOf("D")));

			Assert.True(property.Delete());
			Assert.False(property.Valid);
			Assert.False(File.Exists(FileOf("D")));
		}
	}
}
