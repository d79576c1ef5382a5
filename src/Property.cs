/*
 * Represents one stored property as a file path plus its value type and name, and exposes it
 * through a COM-facing interface and a .NET interface. Every read, write and delete is passed to
 * PropertyCreator with the held FileInfo, so this object caches no value. The COM members convert
 * their arguments, such as seconds or version strings, and then call the .NET interface members.
 * Change notifications enter through the internal PropertyChanged method and go to subscribers of
 * the .NET interface event.
 */
using Lannetra.Components.PropertyStore.COM;
using System;
using System.Diagnostics;
using System.IO;

namespace Lannetra.Components.PropertyStore
{
	[DebuggerTypeProxy(typeof(PropertyDebugView))]
	public sealed class Property : Lannetra.Components.PropertyStore.COM.IProperty, IProperty
	{
		#region Private Members

		/// <summary>
		/// Only records the path: the file is neither opened nor checked here, so a Property can
		/// exist for a missing file, and IsValid reports that.
		/// </summary>
		internal Property(string path, Type type, string name)
		{
			FileInfo = new FileInfo(path);
			PropertyType = type;
			Name = name;
		}

		internal FileInfo FileInfo { get; private set; }
		internal Type PropertyType { get; private set; }
		internal string Name { get; private set; }

		/// <summary>
		/// False once Delete has cleared FileInfo, or when FileInfo.Exists reports no file.
		/// </summary>
		internal bool IsValid()
		{
			return (FileInfo != null) && (FileInfo.Exists);
		}

		/// <summary>
		/// With delete false the file is kept and only this object is detached. With true the file
		/// is removed first, and the object is detached only if that succeeds. Afterwards FileInfo
		/// and PropertyType are null and IsValid returns false.
		/// </summary>
		internal bool Delete(bool delete)
		{
			bool deleted = !delete || PropertyCreator.Delete(FileInfo);
			if (deleted)
			{
				this.FileInfo = null;
				this.PropertyType = null;
			}
			return deleted;
		}

		public override string ToString()
		{
			return Name;
		}

		#endregion Private Members

		#region Events
		/// <summary>
		/// Forwards through the Extensions helper, which tolerates having no subscribers and
		/// isolates failing handlers.
		/// </summary>
		internal void PropertyChanged(PropertyChangeEventArgs args)
		{
			PropertyChangedInternal.PropertyChanged(this, args);
		}

		private event EventHandler<PropertyChangeEventArgs> PropertyChangedInternal;
		
		#endregion

		#region COM

		
		string Lannetra.Components.PropertyStore.COM.IProperty.Name
		{
			get { return Name; }
		}

		Lannetra.Components.PropertyStore.COM.PropertyType Lannetra.Components.PropertyStore.COM.IProperty.Type
		{
			get { return this.PropertyType.GetPropertyTypeFromType(); }
		}

		bool Lannetra.Components.PropertyStore.COM.IProperty.Valid
		{
			get { return IsValid(); }
		}

		/// <summary>
		/// The parameterless COM setters write with a null path, like the .NET SetValue(null,
		/// value) overloads.
		/// </summary>
		bool Lannetra.Components.PropertyStore.COM.IProperty.SetBooleanValue(bool value)
		{
			return ((IProperty)this).SetValue(null, value);
		}

		/// <summary>
		/// The COM setters ending in 2 build a full PropertyValue with a description and an expiry
		/// that PropertyStore.TimeSpanFromSeconds converts from seconds.
		/// </summary>
		bool Lannetra.Components.PropertyStore.COM.IProperty.SetBooleanValue2(string path, bool value, string description, int expiredInSeconds)
		{
			return ((IProperty)this).SetValue(PropertyValue.Create(path, value, description, PropertyStore.TimeSpanFromSeconds(expiredInSeconds)));
		}

		bool Lannetra.Components.PropertyStore.COM.IProperty.SetIntValue(int value)
		{
			return ((IProperty)this).SetValue(null, value);
		}

		bool Lannetra.Components.PropertyStore.COM.IProperty.SetIntValue2(string path, int value, string description, int expiredInSeconds)
		{
			return ((IProperty)this).SetValue(PropertyValue.Create(path, value, description, PropertyStore.TimeSpanFromSeconds(expiredInSeconds)));
		}

		bool Lannetra.Components.PropertyStore.COM.IProperty.SetStringValue(string value)
		{
			return ((IProperty)this).SetValue(null, value);
		}

		bool Lannetra.Components.PropertyStore.COM.IProperty.SetStringValue2(string path, string value, string description, int expiredInSeconds)
		{
			return ((IProperty)this).SetValue(PropertyValue.Create(path, value, description, PropertyStore.TimeSpanFromSeconds(expiredInSeconds)));
		}

		/// <summary>
		/// Parses the string with new Version, e.g. "1.2.3", and throws on a null or malformed
		/// value before any write.
		/// </summary>
		bool Lannetra.Components.PropertyStore.COM.IProperty.SetVersionValue(string value)
		{
			var version = new Version(value);
			return ((IProperty)this).SetValue(null, version);
		}

		bool Lannetra.Components.PropertyStore.COM.IProperty.SetVersionValue2(string path, string value, string description, int expiredInSeconds)
		{
			// Like SetVersionValue, new Version throws for a null or malformed string before
			// anything is written.
			var version = new Version(value);
			return ((IProperty)this).SetValue(PropertyValue.Create(path, version, description, PropertyStore.TimeSpanFromSeconds(expiredInSeconds)));
		}

		Lannetra.Components.PropertyStore.COM.IPropertyValue Lannetra.Components.PropertyStore.COM.IProperty.GetValue()
		{
			return ((IProperty)this).GetValue();
		}

		Lannetra.Components.PropertyStore.COM.IPropertyValue Lannetra.Components.PropertyStore.COM.IProperty.GetValue2(string path)
		{
			return ((IProperty)this).GetValue(path);
		}

		/// <summary>
		/// Aggregated reads reach PropertyCreator.GetValue with aggregate true, which reads through
		/// PropertyDocument.ReadAggregatedProperty.
		/// </summary>
		Lannetra.Components.PropertyStore.COM.IPropertyValue Lannetra.Components.PropertyStore.COM.IProperty.GetAggregatedValue()
		{
			return ((IProperty)this).GetAggregatedValue();
		}

		Lannetra.Components.PropertyStore.COM.IPropertyValue Lannetra.Components.PropertyStore.COM.IProperty.GetAggregatedValue2(string path)
		{
			return ((IProperty)this).GetAggregatedValue(path);
		}

		bool Lannetra.Components.PropertyStore.COM.IProperty.DeleteValue()
		{
			return ((IProperty)this).DeleteValue();
		}

		bool Lannetra.Components.PropertyStore.COM.IProperty.DeleteValue2(string path)
		{
			return ((IProperty)this).DeleteValue(path);
		}

		bool Lannetra.Components.PropertyStore.COM.IProperty.Delete()
		{
			return ((IProperty)this).Delete();
		}

		#endregion COM

		#region PropertyStore.Interface

		/// <summary>
		/// Subscribers are kept in the private PropertyChangedInternal event, which PropertyChanged
		/// raises.
		/// </summary>
		event EventHandler<PropertyChangeEventArgs> IProperty.PropertyChanged
		{
			add { PropertyChangedInternal += value; }
			remove { PropertyChangedInternal -= value; }
		}

		string IProperty.Name
		{
			get { return Name; }
		}

		Type IProperty.PropertyType
		{
			get { return PropertyType; }
		}

		bool IProperty.Valid
		{
			get { return IsValid(); }
		}

		/// <summary>
		/// Each SetValue reopens the file and rewrites the whole document. It returns false when
		/// retries run out or another error stops the write.
		/// </summary>
		bool IProperty.SetValue(string path, bool value)
		{
			return PropertyCreator.SetValue(FileInfo, PropertyValue.Create(path, value));
		}

		bool IProperty.SetValue(string path, int value)
		{
			return PropertyCreator.SetValue(FileInfo, PropertyValue.Create(path, value));
		}

		bool IProperty.SetValue(string path, string value)
		{
			return PropertyCreator.SetValue(FileInfo, PropertyValue.Create(path, value));
		}

		bool IProperty.SetValue(string path, Version value)
		{
			return PropertyCreator.SetValue(FileInfo, PropertyValue.Create(path, value));
		}

		bool IProperty.SetValue(PropertyValue value)
		{
			return PropertyCreator.SetValue(FileInfo, value);
		}

		/// <summary>
		/// Each read opens and parses the file again, so a value written by another process is seen
		/// on the next call.
		/// </summary>
		PropertyValue IProperty.GetValue()
		{
			return PropertyCreator.GetValue(FileInfo, null);
		}
		PropertyValue IProperty.GetValue(string path)
		{
			return PropertyCreator.GetValue(FileInfo, path);
		}

		PropertyValue IProperty.GetAggregatedValue()
		{
			return PropertyCreator.GetValue(FileInfo, null, true);
		}
		PropertyValue IProperty.GetAggregatedValue(string path)
		{
			return PropertyCreator.GetValue(FileInfo, path, true);
		}

		/// <summary>
		/// Clears a value by writing a null string through the same rewrite as SetValue, at a null
		/// path here and at the given path in the overload.
		/// </summary>
		bool IProperty.DeleteValue()
		{
			return PropertyCreator.SetValue(FileInfo, PropertyValue.Create(null, (string)null));
		}

		bool IProperty.DeleteValue(string path)
		{
			return PropertyCreator.SetValue(FileInfo, PropertyValue.Create(path, (string)null));
		}

		/// <summary>
		/// Removes the file and then detaches this object; if the deletion fails, the object stays
		/// valid.
		/// </summary>
		bool IProperty.Delete()
		{
			return Delete(true);
		}


		#endregion PropertyStore.Interface
	}
}
