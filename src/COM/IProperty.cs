namespace Lannetra.Components.PropertyStore.COM
{
	/// <summary>
	/// The "2" forms take a path, a description and an expiry in seconds, zero or less for none.
	/// </summary>
	public interface IProperty
	{
		string Name { get; }
		PropertyType Type { get; }
		bool Valid { get; }

		bool SetBooleanValue(bool value);
		bool SetBooleanValue2(string path, bool value, string description, int expiredInSeconds);
		bool SetIntValue(int value);
		bool SetIntValue2(string path, int value, string description, int expiredInSeconds);
		bool SetStringValue(string value);
		bool SetStringValue2(string path, string value, string description, int expiredInSeconds);
		bool SetVersionValue(string value);
		bool SetVersionValue2(string path, string value, string description, int expiredInSeconds);

		IPropertyValue GetValue();
		IPropertyValue GetValue2(string path);
		IPropertyValue GetAggregatedValue();
		IPropertyValue GetAggregatedValue2(string path);

		bool DeleteValue();
		bool DeleteValue2(string path);
		bool Delete();
	}
}
