/*
 * Maps a .NET type to the COM property type enum and raises change events to each subscriber in
 * turn.
 */
using Lannetra.Components.PropertyStore.COM;
using System;

namespace Lannetra.Components.PropertyStore
{
	internal static class Extensions
	{
		internal static Lannetra.Components.PropertyStore.COM.PropertyType GetPropertyTypeFromType(this System.Type type)
		{
			// Matches type.Name to an enum member of the same name, case-sensitively; any type
			// name without such a member gives None.
			return Enum.TryParse(type.Name, out Lannetra.Components.PropertyStore.COM.PropertyType propertyType)
				? propertyType
				: Lannetra.Components.PropertyStore.COM.PropertyType.None;
		}

		#region Events

		internal static void PropertyChanged(this EventHandler<PropertyChangeEventArgs> handler, object sender, PropertyChangeEventArgs args)
		{
			if (handler != null)
			{
				// Each delegate is called on its own and its exceptions are swallowed, so one
				// failing subscriber does not stop the ones after it.
				foreach (EventHandler<PropertyChangeEventArgs> d in handler.GetInvocationList())
				{
					try
					{
						d(sender, args);
					}
					catch
					{
					}
				}
			}
		}

		internal static void PropertyChanged(this Lannetra.Components.PropertyStore.COM.OnPropertyChanged handler, PropertyChangeEventArgs args)
		{
			if (handler != null)
			{
				foreach (Lannetra.Components.PropertyStore.COM.OnPropertyChanged d in handler.GetInvocationList())
				{
					try
					{
						var ps = args.PropertyStore as Lannetra.Components.PropertyStore.COM.IPropertyStore;
						var p = args.Property as Lannetra.Components.PropertyStore.COM.IProperty;
						d(ps, p, args.EventType);
					}
					catch
					{
					}
				}
			}
		}

		#endregion
	}
}
