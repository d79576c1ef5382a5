/*
 * Drives the COM interface of a store. It creates one property of each type through the plain and
 * "2" forms, sets and reads values at and without a path, and checks that bad version text throws
 * ArgumentException while the stored value is unchanged. It then deletes a value and a property.
 */
using System;
using Xunit;

namespace Lannetra.Components.PropertyStore.Tests
{
	public class ComTests : StoreTest
	{
		[Fact]
		public void ComStore_CreatesEachType_AndComPropertiesSetReadAndDelete()
		{
			var store = (COM.IPropertyStore)Store;

			COM.IProperty b = store.CreateBooleanProperty("B", true);
			COM.IProperty i = store.GetOrCreateIntProperty2("I", "p", 3, "three", 0);
			COM.IProperty s = store.CreateStringProperty2("S", "p", "x", null, 60);
			COM.IProperty v = store.GetOrCreateVersionProperty("V", "1.2.3");

			Assert.Equal(COM.PropertyType.Boolean, b.Type);
			Assert.Equal(COM.PropertyType.Int32, i.Type);
			Assert.Equal(COM.PropertyType.String, s.Type);
			Assert.Equal(COM.PropertyType.Version, v.Type);
			Assert.True(b.SetBooleanValue2("p", false, null, 0));
			Assert.True(i.SetIntValue(4));
			Assert.True(s.SetStringValue("y"));
			Assert.True(v.SetVersionValue2("p", "2.0", "two", 60));

			Assert.False(b.GetValue2("p").BooleanValue);
			// B is true without a path and false at "p", so any-true gives true.
			Assert.True(b.GetAggregatedValue().BooleanValue);
			Assert.Equal(7, i.GetAggregatedValue().IntValue);
			Assert.Equal(3, i.GetAggregatedValue2("p").IntValue);
			Assert.Equal("y", s.GetValue().StringValue);
			Assert.Equal("2.0", v.GetValue2("p").VersionValue);
			Assert.Equal(COM.PropertyType.Version, v.GetValue().Type);

			// Both the setter and the creator throw on text Version can't parse.
			Assert.ThrowsAny<ArgumentException>(() => v.SetVersionValue2("p", "bad", null, 0));
			Assert.ThrowsAny<ArgumentException>(() => store.CreateVersionProperty2("W", "p", "bad", null, 0));
			Assert.Equal("2.0", v.GetValue2("p").VersionValue);

			Assert.True(i.DeleteValue2("p"));
			Assert.Null(i.GetValue2("p"));
			Assert.True(s.Delete());
			Assert.False(s.Valid);
		}
	}
}
