using System;
using System.IO;

namespace Lannetra.Components.PropertyStore
{
	internal static class PropertyName
	{
		/// <summary>
		/// A property is kept in the file "&lt;name&gt;.ps", so its name must be a file name.
		/// </summary>
		internal static void Check(string name)
		{
			if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
			{
				throw new ArgumentException("'" + name + "' can't be the name of a property file.", nameof(name));
			}
		}
	}
}
