/*
 * Gives the debugger a simpler view of a Property: its name and the short name of its value type.
 */
using System;
using System.Diagnostics;

namespace Lannetra.Components.PropertyStore
{
    [DebuggerDisplay("Name = {Name}; Type = {PropertyType.Name}; Xml = {Xml}")]
	class PropertyDebugView
	{
		private readonly Property _property;

		public PropertyDebugView(Property property)
		{
			if (property == null) throw new ArgumentNullException("property");

			_property = property;
		}

		public string Name { get { return _property.Name; } }
		public string Type { get { return _property.PropertyType.Name; } }
	}
}
