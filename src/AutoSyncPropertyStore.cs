/*
 * Reads a fixed set of auto-sync permission flags and writes two sync-in-progress values, all
 * through one shared property store. Initialize must run first to set that store; until it does,
 * IsAutoSyncAllowed returns None and both setters do nothing. Each permission is a separate
 * property named after its flag, and the Boolean values of those properties are merged into one
 * flags result.
 */
using System;

namespace Lannetra.Components.PropertyStore
{
	public static class AutoSyncPropertyStore
	{
		public const string Name = "AutoSync";

		[Flags]
		public enum AutoSyncPropertyNames
		{
			None = 0,
			Backup = 1,
			Restore = 2,
			Update = 4,
			Transfer = 8,
			MobileMode = 16,
			Import = 32,
		}

		/// <summary>
		/// Shared by every method here; a second Initialize call replaces it.
		/// </summary>
		private static IPropertyStore _propertyStore;

		/// <summary>
		/// Get an instance of the AutoSync Property Store.
		/// </summary>
		public static void Initialize(string path)
		{
			// Create a property store instance 
			_propertyStore = PropertyStoreFactory.CreateInstance(AutoSyncPropertyStore.Name, path);
		}

		/// <summary>
		/// Looks up one property per flag other than None, using the flag's name, and ORs in that
		/// flag when the stored value is the Boolean true. Missing properties, null values and
		/// values of any other type add nothing. Example: Backup and Import stored as true give 1 |
		/// 32 = 33.
		/// </summary>
		public static AutoSyncPropertyNames IsAutoSyncAllowed()
		{
			AutoSyncPropertyNames allowedAutoSyncTypes = AutoSyncPropertyNames.None;
			if (_propertyStore != null)
			{
				IProperty autoSyncProperty;
				PropertyValue autoSyncPropertyValue;

				foreach (var name in Enum.GetValues(typeof(AutoSyncPropertyNames)))
				{
					AutoSyncPropertyNames autoSyncPropertyName = (AutoSyncPropertyNames)name;
					if (autoSyncPropertyName != AutoSyncPropertyNames.None)
					{
						autoSyncProperty = _propertyStore.GetProperty(name.ToString());

						if (autoSyncProperty != null)
						{
							autoSyncPropertyValue = autoSyncProperty.GetValue();
							if (autoSyncPropertyValue != null)
							{
								if (autoSyncPropertyValue.PropertyType == typeof(Boolean))
								{
									if ((bool)autoSyncPropertyValue)
									{
										allowedAutoSyncTypes |= autoSyncPropertyName;
									}
								}
							}
						}
					}
				}
			}

			return allowedAutoSyncTypes;
		}

		public enum SyncInProgressPropertyName
		{
			SyncInProgressBool,
			SyncInProgressText,
		}

		/// <summary>
		/// Writes only when the stored Boolean differs from inProgress, so an unchanged state
		/// causes no rewrite. A stored value of another type is left as it is.
		/// </summary>
		public static void SyncInProgressBool(bool inProgress)
		{
			if (_propertyStore != null)
			{
				IProperty autoSyncInProgressSensorProperty = _propertyStore.GetOrCreateProperty(SyncInProgressPropertyName.SyncInProgressBool, inProgress);
				if (autoSyncInProgressSensorProperty != null)
				{
					PropertyValue autoSyncInProgressSensorValue = autoSyncInProgressSensorProperty.GetValue();
					if (autoSyncInProgressSensorValue != null)
					{
						if (autoSyncInProgressSensorValue.PropertyType == typeof(Boolean) && (Boolean)autoSyncInProgressSensorValue != inProgress)
						{
							autoSyncInProgressSensorProperty.SetValue(inProgress);
						}
					}
				}
			}
		}

		public static void SyncInProgressText(string hint)
		{
			if (_propertyStore != null)
			{
				IProperty autoSyncInProgressHintProperty = _propertyStore.GetOrCreateProperty(SyncInProgressPropertyName.SyncInProgressText, hint);
				if (autoSyncInProgressHintProperty != null)
				{
					PropertyValue autoSyncInProgressHintValue = autoSyncInProgressHintProperty.GetValue();
					if (autoSyncInProgressHintValue != null)
					{
						if (autoSyncInProgressHintValue.PropertyType == typeof(string) && (string)autoSyncInProgressHintValue != hint)
						{
							autoSyncInProgressHintProperty.SetValue(hint);
						}
					}
				}
			}
		}
	}
}
