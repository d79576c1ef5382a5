/*
 * Kinds of change reported for a property file, plus None.
 */
namespace Lannetra.Components.PropertyStore.COM
{
	public enum EventType
	{
		None,
		Created,
		Deleted,
		Changed,
	}
}
