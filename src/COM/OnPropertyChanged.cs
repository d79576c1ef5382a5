/*
 * COM callback given the store, the changed property and its kind of change.
 */
namespace Lannetra.Components.PropertyStore.COM
{
	public delegate void OnPropertyChanged(IPropertyStore propertyStore, IProperty property, EventType eventType);
}
