namespace Lannetra.Components.PropertyStore.COM
{
	/// <summary>
	/// The members are named as the CLR types they stand for, see Extensions.GetPropertyTypeFromType.
	/// </summary>
	public enum PropertyType
	{
		None,
		Boolean,
		Int32,
		String,
		Version,
	}
}
