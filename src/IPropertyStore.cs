using System;

namespace Lannetra.Components.PropertyStore
{
	/// <summary>
	/// A store of properties, one file "&lt;name&gt;.ps" each in the store's folder; get one from
	/// PropertyStoreFactory and dispose it when done.
	/// </summary>
	public interface IPropertyStore : IDisposable
	{
		/// <summary>
		/// Raised for each property file of the folder that is created, changed or deleted.
		/// </summary>
		event EventHandler<PropertyChangeEventArgs> PropertyChanged;

		string Name { get; }

		/// <summary>
		/// Null when there is no such property.
		/// </summary>
		IProperty GetProperty(string name);
		IProperty GetProperty(Enum name);

		/// <summary>
		/// Null when the property exists already.
		/// </summary>
		IProperty CreateProperty(string name, PropertyValue defaultValue);
		IProperty CreateProperty(Enum name, PropertyValue defaultValue);

		/// <summary>
		/// An existing property keeps its value and type; otherwise it is created with the default.
		/// </summary>
		IProperty GetOrCreateProperty(string name, PropertyValue defaultValue);
		IProperty GetOrCreateProperty(Enum name, PropertyValue defaultValue);
	}
}
