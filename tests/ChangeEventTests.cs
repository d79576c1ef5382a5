/*
 * Checks change events. A property's own SetValue must reach both the property's and the store's
 * subscribers even when earlier subscribers throw. Changes made by another store in the shared
 * folder must reach a listening store through both its .NET and its COM event. Events may arrive
 * later, so each one is collected in a BlockingCollection and waited for.
 */
using System;
using System.Collections.Concurrent;
using Xunit;

namespace Lannetra.Components.PropertyStore.Tests
{
	public class ChangeEventTests : StoreTest
	{
		/// <summary>
		/// Takes what was heard until one matches, waiting up to ten seconds for each.
		/// </summary>
		private static bool Heard<T>(BlockingCollection<T> heard, Func<T, bool> match)
		{
			// TryTake returns false after ten seconds with nothing new, which ends the search;
			// items that don't match are dropped.
			while (heard.TryTake(out T item, TimeSpan.FromSeconds(10)))
			{
				if (match(item))
				{
					return true;
				}
			}
			return false;
		}

		[Fact]
		public void SetValue_IsHeardByThePropertyAndTheStore_ThroughThrowingSubscribers()
		{
			IProperty property = Store.CreateProperty("P", 1);
			var propertyHeard = new BlockingCollection<COM.EventType>();
			var storeHeard = new BlockingCollection<PropertyChangeEventArgs>();
			// The throwing subscribers are added first, so the later ones are heard only if an
			// exception doesn't stop the rest.
			property.PropertyChanged += (sender, e) => throw new InvalidOperationException();
			property.PropertyChanged += (sender, e) => propertyHeard.Add(e.EventType);
			Store.PropertyChanged += (sender, e) => throw new InvalidOperationException();
			Store.PropertyChanged += (sender, e) => storeHeard.Add(e);
			((COM.IPropertyStore)Store).PropertyChanged += (store, p, eventType) => throw new InvalidOperationException();

			// A null path sets the value without a path.
			property.SetValue(null, 2);

			Assert.True(Heard(propertyHeard, eventType => eventType == COM.EventType.Changed));
			// The store's event arguments must carry the same property object and the store
			// itself.
			Assert.True(Heard(storeHeard, e => e.EventType == COM.EventType.Changed && e.Property == property && e.PropertyStore == Store));
		}

		[Fact]
		public void AnotherStoresCreateAndDelete_AreHeard_AlsoByComSubscribers()
		{
			using IPropertyStore listener = OpenStore();
			var heard = new BlockingCollection<PropertyChangeEventArgs>();
			var comHeard = new BlockingCollection<(COM.IPropertyStore, COM.IProperty, COM.EventType)>();
			listener.PropertyChanged += (sender, e) => heard.Add(e);
			((COM.IPropertyStore)listener).PropertyChanged += (store, property, eventType) => comHeard.Add((store, property, eventType));

			// Created through Store, so the listener learns of it only through the property file
			// in the shared folder.
			IProperty created = Store.CreateProperty("X", 1);

			// A burst of Created and Changed may reach the listener as one Changed.
			Assert.True(Heard(heard, e => e.Property.Name == "X" && e.EventType != COM.EventType.Deleted));
			Assert.True(Heard(comHeard, e => e.Item1 == listener && e.Item2.Name == "X" && e.Item3 != COM.EventType.Deleted));

			created.Delete();

			Assert.True(Heard(heard, e => e.Property.Name == "X" && e.EventType == COM.EventType.Deleted));
			Assert.True(Heard(comHeard, e => e.Item1 == listener && e.Item2.Name == "X" && e.Item3 == COM.EventType.Deleted));
		}
	}
}
