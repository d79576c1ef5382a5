namespace Lannetra.Components.PropertyStore.COM
{
	public interface IPropertyValue
	{
		PropertyType Type { get; }
		bool BooleanValue { get; }
		int IntValue { get; }
		string StringValue { get; }
		/// <summary>
		/// The version as text, such as "1.2.3.4".
		/// </summary>
		string VersionValue { get; }
	}
}
