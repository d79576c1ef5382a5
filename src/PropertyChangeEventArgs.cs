/*
 * Carries the store, the property and the kind of change for a property notification, and
 * translates a file system change type into EventType.
 */
using Lannetra.Components.PropertyStore.COM;
using System;
using System.IO;

namespace Lannetra.Components.PropertyStore
{
	public class PropertyChangeEventArgs : EventArgs
	{
		#region Public Properties

		public IPropertyStore PropertyStore { get; private set; }
		public IProperty Property { get; private set; }
		public EventType EventType { get; private set; }

		#endregion Public Properties

		#region Constructors

		internal PropertyChangeEventArgs(IPropertyStore propertyStore, IProperty property, WatcherChangeTypes changeType)
		{
			this.PropertyStore = propertyStore;
			this.Property = property;
			// Renamed, or a combination of change types, matches no case and leaves EventType at
			// its default value.
			switch (changeType)
			{
				case WatcherChangeTypes.Created:
					this.EventType = EventType.Created;
					break;
				case WatcherChangeTypes.Deleted:
					this.EventType = EventType.Deleted;
					break;
				case WatcherChangeTypes.Changed:
					this.EventType = EventType.Changed;
					break;
			}
		}

		#endregion Constructors
	}
}
