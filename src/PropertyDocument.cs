using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Lannetra.Components.PropertyStore
{
	/// <summary>
	/// The XML of a ".ps" file: a Property element naming the CLR type of its values, and one Value
	/// element per path holding the value as invariant text, with the attributes path (none for
	/// the value without a path), description and expires (the UTC time it ends), each when given.
	/// </summary>
	internal static class PropertyDocument
	{
		internal static XDocument CreateEmptyDocument(Type type)
		{
			return new XDocument(new XElement("Property", new XAttribute("type", type.FullName)));
		}

		/// <summary>
		/// A document that names no known type is as corrupt as one that is no XML.
		/// </summary>
		internal static Type GetTypeFromDocument(XDocument document)
		{
			string typeName = (string)document.Root.Attribute("type");
			Type type = typeName == null ? null : Type.GetType(typeName);
			if (type == null)
			{
				throw new XmlException("The property type '" + typeName + "' is unknown.");
			}
			return type;
		}

		/// <summary>
		/// Replaces the value at the value's path, or removes it when the value is null.
		/// </summary>
		internal static void CreateProperty(XDocument document, PropertyValue value)
		{
			XElement element = null;
			if (value.Value != null)
			{
				element = new XElement("Value", value.Value);
				element.SetAttributeValue("path", value.Path);
				element.SetAttributeValue("description", value.Description);
				element.SetAttributeValue("expires", DateTime.UtcNow + value.Expiry);
			}

			XElement existing = document.Root.Elements("Value").FirstOrDefault(e => (string)e.Attribute("path") == value.Path);
			if (existing != null)
			{
				existing.ReplaceWith(element);
			}
			else
			{
				document.Root.Add(element);
			}
		}

		/// <summary>
		/// The unexpired value at exactly the path; a null path reads the value without a path.
		/// </summary>
		internal static PropertyValue ReadProperty(XDocument document, string path)
		{
			Type type = GetTypeFromDocument(document);
			XElement element = Unexpired(document).FirstOrDefault(e => (string)e.Attribute("path") == path);
			return element == null ? null : new PropertyValue(type, Read(element, type), path, (string)element.Attribute("description"), null);
		}

		/// <summary>
		/// Combines the unexpired values at the path and below it (all of them for a null path):
		/// Boolean any true, Int32 the sum, String joined with new lines, Version the highest.
		/// </summary>
		internal static PropertyValue ReadAggregatedProperty(XDocument document, string path)
		{
			Type type = GetTypeFromDocument(document);
			List<object> values = Unexpired(document)
				.Where(e => path == null || IsAtOrBelow((string)e.Attribute("path"), path))
				.Select(e => Read(e, type))
				.ToList();
			if (values.Count == 0)
			{
				return null;
			}

			object value = type == typeof(bool) ? values.Cast<bool>().Any(v => v)
				: type == typeof(int) ? values.Cast<int>().Sum()
				: type == typeof(Version) ? values.Cast<Version>().Max()
				: (object)string.Join(Environment.NewLine, values);
			return new PropertyValue(type, value, path, null, null);
		}

		private static bool IsAtOrBelow(string valuePath, string path)
		{
			return valuePath != null && (valuePath == path || valuePath.StartsWith(path + "/", StringComparison.Ordinal));
		}

		private static IEnumerable<XElement> Unexpired(XDocument document)
		{
			return document.Root.Elements("Value").Where(e => e.Attribute("expires") == null || (DateTime)e.Attribute("expires") > DateTime.UtcNow);
		}

		private static object Read(XElement element, Type type)
		{
			return type == typeof(Version) ? Version.Parse(element.Value) : Convert.ChangeType(element.Value, type, CultureInfo.InvariantCulture);
		}
	}
}
