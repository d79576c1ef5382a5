using System;
using Lannetra.Components.PropertyStore;

// Opens a store on the folder given, writes a Theme property at two paths and reads it back.
using (IPropertyStore store = PropertyStoreFactory.CreateInstance("Example", args[0]))
{
	IProperty property = store.GetOrCreateProperty("Theme", "light");
	property.SetValue("user/alice", "dark");
	property.SetValue(PropertyValue.Create("user/bob", "blue", "Bob's choice", TimeSpan.FromMinutes(5)));

	Console.WriteLine("GetValue(): " + (string)property.GetValue());
	Console.WriteLine("GetValue(\"user/alice\"): " + (string)property.GetValue("user/alice"));
	Console.WriteLine("GetAggregatedValue():" + Environment.NewLine + (string)property.GetAggregatedValue());
}
