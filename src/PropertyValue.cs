/*
 * Wraps one typed value together with the path, description and expiry it is written with. The
 * typed Create overloads fix PropertyType to the CLR type of the argument. The implicit
 * conversions from plain values do the same and leave the path null. The explicit conversions back
 * unbox Value, and the COM properties are served through those same conversions.
 */
using System;

namespace Lannetra.Components.PropertyStore
{
	/// <summary>
	/// A Boolean, Int32, String or Version value with the path it is stored at, an optional
	/// description and an optional expiry. Plain values convert to it implicitly.
	/// </summary>
	public sealed class PropertyValue : COM.IPropertyValue
	{
		#region Private Members

		/// <summary>
		/// The document reader also builds values through this constructor, with the description
		/// from the file and a null expiry; nothing here checks that value matches type.
		/// </summary>
		internal PropertyValue(Type type, object value, string path, string description, TimeSpan? expiry)
		{
			PropertyType = type;
			Value = value;
			Path = path;
			Description = description;
			Expiry = expiry;
		}

		/// <summary>
		/// A null value clears the value at the path when it is written.
		/// </summary>
		internal object Value { get; private set; }
		internal string Path { get; private set; }
		internal string Description { get; private set; }
		/// <summary>
		/// Added to the current UTC time when written, so five minutes gives an end five minutes
		/// after the write; null leaves no expires attribute, and such a value never ends.
		/// </summary>
		internal TimeSpan? Expiry { get; private set; }

		#endregion Private Members

		/// <summary>
		/// Exactly typeof(bool), typeof(int), typeof(string) or typeof(Version) when made through
		/// Create or the implicit conversions.
		/// </summary>
		public Type PropertyType { get; private set; }

		#region Create

		public static PropertyValue Create(string path, bool value)
		{
			// The short forms pass no description and no expiry.
			return Create(path, value, null, null);
		}

		public static PropertyValue Create(string path, int value)
		{
			return Create(path, value, null, null);
		}

		public static PropertyValue Create(string path, string value)
		{
			return Create(path, value, null, null);
		}

		public static PropertyValue Create(string path, Version value)
		{
			return Create(path, value, null, null);
		}

		public static PropertyValue Create(string path, bool value, string description, TimeSpan? expiry)
		{
			return new PropertyValue(typeof(bool), value, path, description, expiry);
		}

		public static PropertyValue Create(string path, int value, string description, TimeSpan? expiry)
		{
			return new PropertyValue(typeof(int), value, path, description, expiry);
		}

		public static PropertyValue Create(string path, string value, string description, TimeSpan? expiry)
		{
			// A null string gives a null Value, which clears the value at the path when it is
			// written.
			return new PropertyValue(typeof(string), value, path, description, expiry);
		}

		public static PropertyValue Create(string path, Version value, string description, TimeSpan? expiry)
		{
			return new PropertyValue(typeof(Version), value, path, description, expiry);
		}

		#endregion Create

		#region Conversions

		/// <summary>
		/// The implicit conversions give a value without a path, so CreateProperty("B", true)
		/// writes the value without a path.
		/// </summary>
		public static implicit operator PropertyValue(bool value)
		{
			return Create(null, value);
		}

		public static implicit operator PropertyValue(int value)
		{
			return Create(null, value);
		}

		public static implicit operator PropertyValue(string value)
		{
			return Create(null, value);
		}

		public static implicit operator PropertyValue(Version value)
		{
			return Create(null, value);
		}

		/// <summary>
		/// Unboxing needs the exact type: an Int32 value cast to bool throws InvalidCastException,
		/// a null Value throws NullReferenceException, and so does a null PropertyValue.
		/// </summary>
		public static explicit operator bool(PropertyValue value)
		{
			return (bool)value.Value;
		}

		public static explicit operator int(PropertyValue value)
		{
			return (int)value.Value;
		}

		public static explicit operator string(PropertyValue value)
		{
			return (string)value.Value;
		}

		public static explicit operator Version(PropertyValue value)
		{
			return (Version)value.Value;
		}

		#endregion Conversions

		#region COM

		COM.PropertyType COM.IPropertyValue.Type
		{
			get { return PropertyType.GetPropertyTypeFromType(); }
		}

		bool COM.IPropertyValue.BooleanValue
		{
			get { return (bool)this; }
		}

		int COM.IPropertyValue.IntValue
		{
			get { return (int)this; }
		}

		string COM.IPropertyValue.StringValue
		{
			get { return (string)this; }
		}

		string COM.IPropertyValue.VersionValue
		{
			// A Version of 2.0 gives "2.0"; a null Value makes ToString throw
			// NullReferenceException.
			get { return ((Version)this).ToString(); }
		}

		#endregion COM
	}
}
