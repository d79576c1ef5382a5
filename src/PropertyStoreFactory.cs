using System;
using System.Collections.Generic;

namespace Lannetra.Components.PropertyStore
{
	/// <summary>
	/// Hands out one open store per name. Stores are held weakly, so a store that nobody uses any
	/// more is finalized, and its finalizer releases the name.
	/// </summary>
	public static class PropertyStoreFactory
	{
		private static readonly Dictionary<string, WeakReference<PropertyStore>> Stores =
			new Dictionary<string, WeakReference<PropertyStore>>();

		/// <summary>
		/// Gives the open store of that name, or opens one watching the folder path, which must exist.
		/// </summary>
		public static IPropertyStore CreateInstance(string name, string path)
		{
			lock (Stores)
			{
				if (!Stores.TryGetValue(name, out var reference) || !reference.TryGetTarget(out var store))
				{
					store = new PropertyStore(name, path);
					Stores[name] = new WeakReference<PropertyStore>(store);
				}
				return store;
			}
		}

		internal static void CloseInstance(string name)
		{
			lock (Stores)
			{
				Stores.Remove(name);
			}
		}
	}
}
