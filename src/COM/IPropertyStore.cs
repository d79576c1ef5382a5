namespace Lannetra.Components.PropertyStore.COM
{
	/// <summary>
	/// The "2" forms take a path, a description and an expiry in seconds, zero or less for none;
	/// Version values are given as text.
	/// </summary>
	public interface IPropertyStore
	{
		/// <summary>
		/// Raised for each property file of the folder that is created, changed or deleted.
		/// </summary>
		event OnPropertyChanged PropertyChanged;

		string Name { get; }

		IProperty GetProperty(string name);

		IProperty CreateBooleanProperty(string name, bool value);
		IProperty GetOrCreateBooleanProperty(string name, bool value);
		IProperty CreateBooleanProperty2(string name, string path, bool value, string description, int expiredInSeconds);
		IProperty GetOrCreateBooleanProperty2(string name, string path, bool value, string description, int expiredInSeconds);

		IProperty CreateIntProperty(string name, int value);
		IProperty GetOrCreateIntProperty(string name, int value);
		IProperty CreateIntProperty2(string name, string path, int value, string description, int expiredInSeconds);
		IProperty GetOrCreateIntProperty2(string name, string path, int value, string description, int expiredInSeconds);

		IProperty CreateStringProperty(string name, string value);
		IProperty GetOrCreateStringProperty(string name, string value);
		IProperty CreateStringProperty2(string name, string path, string value, string description, int expiredInSeconds);
		IProperty GetOrCreateStringProperty2(string name, string path, string value, string description, int expiredInSeconds);

		IProperty CreateVersionProperty(string name, string value);
		IProperty GetOrCreateVersionProperty(string name, string value);
		IProperty CreateVersionProperty2(string name, string path, string value, string description, int expiredInSeconds);
		IProperty GetOrCreateVersionProperty2(string name, string path, string value, string description, int expiredInSeconds);
	}
}
