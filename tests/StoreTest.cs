using System;
using System.IO;

namespace Lannetra.Components.PropertyStore.Tests
{
	/// <summary>
	/// Gives each test its own folder and a store on it, of its own name unless one is given.
	/// </summary>
	public abstract class StoreTest : IDisposable
	{
		protected readonly string Folder = Directory.CreateTempSubdirectory("ps").FullName;
		protected readonly IPropertyStore Store;

		protected StoreTest(string name = null)
		{
			Store = PropertyStoreFactory.CreateInstance(name ?? Guid.NewGuid().ToString(), Folder);
		}

		protected IPropertyStore OpenStore()
		{
			return PropertyStoreFactory.CreateInstance(Guid.NewGuid().ToString(), Folder);
		}

		protected string FileOf(string name)
		{
			return Path.Combine(Folder, name + ".ps");
		}

		public void Dispose()
		{
			Store.Dispose();
			Directory.Delete(Folder, true);
		}
	}
}
