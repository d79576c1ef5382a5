using System;

namespace Lannetra.Components.PropertyStore
{
	/// <summary>
	/// A typed property holding a value for each path; a null path stands for the value without one.
	/// </summary>
	public interface IProperty
	{
		event EventHandler<PropertyChangeEventArgs> PropertyChanged;

		string Name { get; }
		Type PropertyType { get; }
		bool Valid { get; }

		bool SetValue(string path, bool value);
		bool SetValue(string path, int value);
		bool SetValue(string path, string value);
		bool SetValue(string path, Version value);
		bool SetValue(PropertyValue value);

		/// <summary>
		/// Null when there is no unexpired value.
		/// </summary>
		PropertyValue GetValue();
		PropertyValue GetValue(string path);

		/// <summary>
		/// Combines the unexpired values at the path and below it: Boolean any true, Int32 the sum,
		/// String joined with new lines, Version the highest.
		/// </summary>
		PropertyValue GetAggregatedValue();
		PropertyValue GetAggregatedValue(string path);

		bool DeleteValue();
		bool DeleteValue(string path);
		bool Delete();
	}
}
