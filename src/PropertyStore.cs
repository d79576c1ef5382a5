/*
 * Keeps a named set of properties backed by "*.ps" files in one directory, reachable through a
 * COM-facing interface and a managed interface that both funnel into LoadOrCreateProperty. A
 * FileSystemWatcher reports Changed, Created and Deleted events for those files. The handler
 * stores the latest change type per file name in a pending map and signals an auto-reset event. A
 * single long-running consumer task, started on the first event, drains the map, updates the cache
 * of loaded properties and raises notifications on the property, the managed event and the COM
 * event. Dispose stops the watcher, wakes the consumer so it ends, and calls
 * PropertyStoreFactory.CloseInstance with the store name.
 */
using HMG.Core.Diagnostics.LoggingV4;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Lannetra.Components.PropertyStore
{
    /// <summary>
    /// Represents the local property store.
    /// </summary>
    public sealed class PropertyStore : COM.IPropertyStore, IPropertyStore, IDisposable
    {
        /// <summary>
        /// <see cref="COM.IPropertyStore.Name"/>
        /// </summary>
        string COM.IPropertyStore.Name => _name;

        /// <summary>
        /// Each COM member casts this to IPropertyStore to reach the explicit managed
        /// implementation, then casts the result with as, so the caller gets null both when the
        /// lookup returned null and when the object is not a COM.IProperty.
        /// </summary>
        COM.IProperty COM.IPropertyStore.GetProperty(string name)
        {
            return ((IPropertyStore)this).GetProperty(name) as COM.IProperty;
        }

        /// <summary>
        /// Like every Create variant, this returns null when the name is already in the cache,
        /// because LoadOrCreateProperty refuses to create over a cached entry.
        /// </summary>
        COM.IProperty COM.IPropertyStore.CreateBooleanProperty(string name, bool value)
        {
            return ((IPropertyStore)this).CreateProperty(name, value) as COM.IProperty;
        }

        COM.IProperty COM.IPropertyStore.GetOrCreateBooleanProperty(string name, bool value)
        {
            return ((IPropertyStore)this).GetOrCreateProperty(name, value) as COM.IProperty;
        }

        /// <summary>
        /// The variants ending in 2 wrap the value with path, description and expiry, and
        /// TimeSpanFromSeconds turns a zero or negative expiredInSeconds into a null expiry.
        /// </summary>
        COM.IProperty COM.IPropertyStore.CreateBooleanProperty2(string name, string path, bool value, string description, int expiredInSeconds)
        {
            return ((IPropertyStore)this).CreateProperty(name, PropertyValue.Create(path, value, description, TimeSpanFromSeconds(expiredInSeconds))) as COM.IProperty;
        }

        COM.IProperty COM.IPropertyStore.GetOrCreateBooleanProperty2(string name, string path, bool value, string description, int expiredInSeconds)
        {
            return ((IPropertyStore)this).GetOrCreateProperty(name, PropertyValue.Create(path, value, description, TimeSpanFromSeconds(expiredInSeconds))) as COM.IProperty;
        }

        COM.IProperty COM.IPropertyStore.CreateIntProperty(string name, int value)
        {
            return ((IPropertyStore)this).CreateProperty(name, value) as COM.IProperty;
        }

        COM.IProperty COM.IPropertyStore.GetOrCreateIntProperty(string name, int value)
        {
            return ((IPropertyStore)this).GetOrCreateProperty(name, value) as COM.IProperty;
        }

        COM.IProperty COM.IPropertyStore.CreateIntProperty2(string name, string path, int value, string description, int expiredInSeconds)
        {
            return ((IPropertyStore)this).CreateProperty(name, PropertyValue.Create(path, value, description, TimeSpanFromSeconds(expiredInSeconds))) as COM.IProperty;
        }

        COM.IProperty COM.IPropertyStore.GetOrCreateIntProperty2(string name, string path, int value, string description, int expiredInSeconds)
        {
            return ((IPropertyStore)this).GetOrCreateProperty(name, PropertyValue.Create(path, value, description, TimeSpanFromSeconds(expiredInSeconds))) as COM.IProperty;
        }

        COM.IProperty COM.IPropertyStore.CreateStringProperty(string name, string value)
        {
            return ((IPropertyStore)this).CreateProperty(name, value) as COM.IProperty;
        }

        COM.IProperty COM.IPropertyStore.GetOrCreateStringProperty(string name, string value)
        {
            return ((IPropertyStore)this).GetOrCreateProperty(name, value) as COM.IProperty;
        }

        COM.IProperty COM.IPropertyStore.CreateStringProperty2(string name, string path, string value, string description, int expiredInSeconds)
        {
            return ((IPropertyStore)this).CreateProperty(name, PropertyValue.Create(path, value, description, TimeSpanFromSeconds(expiredInSeconds))) as COM.IProperty;
        }

        COM.IProperty COM.IPropertyStore.GetOrCreateStringProperty2(string name, string path, string value, string description, int expiredInSeconds)
        {
            return ((IPropertyStore)this).GetOrCreateProperty(name, PropertyValue.Create(path, value, description, TimeSpanFromSeconds(expiredInSeconds))) as COM.IProperty;
        }

        COM.IProperty COM.IPropertyStore.CreateVersionProperty(string name, string value)
        {
            // The Version constructor throws on input it cannot parse, before any property is
            // touched; "1.2.3" parses, but "1" throws ArgumentException because at least major and
            // minor are required.
            var version = new Version(value);
            return ((IPropertyStore)this).CreateProperty(name, version) as COM.IProperty;
        }

        COM.IProperty COM.IPropertyStore.GetOrCreateVersionProperty(string name, string value)
        {
            var version = new Version(value);
            return ((IPropertyStore)this).GetOrCreateProperty(name, version) as COM.IProperty;
        }

        COM.IProperty COM.IPropertyStore.CreateVersionProperty2(string name, string path, string value, string description, int expiredInSeconds)
        {
            var version = new Version(value);
            return ((IPropertyStore)this).CreateProperty(name, PropertyValue.Create(path, version, description, TimeSpanFromSeconds(expiredInSeconds))) as COM.IProperty;
        }

        COM.IProperty COM.IPropertyStore.GetOrCreateVersionProperty2(string name, string path, string value, string description, int expiredInSeconds)
        {
            var version = new Version(value);
            return ((IPropertyStore)this).GetOrCreateProperty(name, PropertyValue.Create(path, version, description, TimeSpanFromSeconds(expiredInSeconds))) as COM.IProperty;
        }

        internal static TimeSpan? TimeSpanFromSeconds(int expiredInSeconds)
        {
            // For example, 30 gives a 30-second TimeSpan, while 0 or -5 give null.
            return expiredInSeconds > 0 ? TimeSpan.FromSeconds(expiredInSeconds) : (TimeSpan?)null;
        }

        private static readonly Logger HmgLogger = LogManager.GetCurrentClassLogger();

        private readonly FileSystemWatcher _watcher = new FileSystemWatcher();
        private readonly AutoResetEvent _wait = new AutoResetEvent(false);
        /// <summary>
        /// Keys are file names without extension. AddOrUpdate overwrites the value, so only the
        /// last change type seen for a name survives until the consumer drains it.
        /// </summary>
        private readonly ConcurrentDictionary<string, WatcherChangeTypes> _pending =
            new ConcurrentDictionary<string, WatcherChangeTypes>();

        /// <summary>
        /// Cache of loaded properties keyed by name. LoadOrCreateProperty writes it under the
        /// instance lock, while Consume adds and removes entries without that lock.
        /// </summary>
        private readonly ConcurrentDictionary<string, Property> _properties =
            new ConcurrentDictionary<string, Property>();

        /// <summary>
        /// Created at most once, under the instance lock, by NotifyConsumerTask.
        /// </summary>
        private Task _task;
        private readonly string _name;
        private bool _disposed;

        internal PropertyStore(string name, string path)
        {
            _name = name;

            // Setting the watcher's Path throws ArgumentException if the directory does not exist,
            // so construction fails for a missing directory.
            Initialize(path);
        }

        /// <summary>
        /// <see cref="IDisposable.Dispose()"/>
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        ~PropertyStore()
        {
            // The finalizer path skips the watcher and event but still reaches CloseInstance.
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            // Makes Dispose idempotent: a second call returns before CloseInstance runs again.
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            if (disposing)
            {
                _watcher.Dispose();
                // Wakes a consumer blocked on the event, so that it sees the flag and ends.
                _wait.Set();
                _wait.Dispose();
            }

            // Runs for both explicit disposal and finalization, so the factory releases the name
            // either way.
            PropertyStoreFactory.CloseInstance(_name);
        }

        private bool Initialize(string path)
        {
            lock (this)
            {
                // Configures the watcher only while it has no path, returning true the first time
                // and false afterwards.
                if (string.IsNullOrEmpty(_watcher.Path))
                {
                    _watcher.Path = path;
                    _watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
                    _watcher.Filter = "*.ps";
                    // Starting buffer of 16 KB; OnError grows it when the watcher reports an
                    // error.
                    _watcher.InternalBufferSize = 16 * 1024;
                    _watcher.IncludeSubdirectories = false;
                    _watcher.Changed += OnChanged;
                    _watcher.Created += OnChanged;
                    _watcher.Deleted += OnChanged;
                    _watcher.Renamed += OnRenamed;
                    _watcher.Error += OnError;
                    // Raising is turned on last, so no event arrives before all handlers are
                    // attached.
                    _watcher.EnableRaisingEvents = true;
                    return true;
                }

                return false;
            }
        }

        private void NotifyConsumerTask(string key, WatcherChangeTypes changeType)
        {
            try
            {
                // For example, Changed followed by Deleted before a drain leaves Deleted as the
                // only pending entry for that name.
                _pending.AddOrUpdate(key, changeType, (k, v) => changeType);
                // The lock ensures only one consumer task is created when watcher events arrive on
                // several threads at once.
                lock (this)
                {
                    if (_task == null)
                    {
                        CreateConsumerTask();
                    }
                }

                // Set comes after the add so that a woken consumer finds the entry. Several Sets
                // before a wait collapse into one wakeup, which is enough because each wakeup
                // drains the whole map.
                _wait.Set();
            }
            catch (ObjectDisposedException ex)
            {
                // Reached when the event has already been disposed by Dispose; the error is logged
                // and the change is dropped.
                HmgLogger.Error(ex, ex.Message);
            }
        }

        private void CreateConsumerTask()
        {
            // LongRunning asks the scheduler for a dedicated thread, since the loop spends most of
            // its life blocked in WaitOne.
            _task = Task.Factory.StartNew(() =>
            {
                try
                {
                    // The loop ends when Dispose has set the flag and woken it, or when waiting
                    // throws, for example on the event Dispose has disposed; that exception is
                    // logged as a warning.
                    while (_wait.WaitOne() && !_disposed)
                    {
                        // Enumerating a ConcurrentDictionary while removing from it is allowed. An
                        // entry added during the pass may be missed, but its own Set wakes the
                        // loop again.
                        foreach (var key in _pending)
                        {
                            // The change type comes from TryRemove rather than the enumerated
                            // pair, so a value overwritten after enumeration began is still
                            // consumed at its latest state.
                            if (_pending.TryRemove(key.Key, out WatcherChangeTypes changeType))
                            {
                                Consume(key.Key, changeType);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    HmgLogger.Warn(ex, ex.Message);
                }
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Consume loads a name that is not cached only on Created or Changed, so a Deleted event
        /// for an unknown name does nothing. Exceptions, including ObjectDisposedException from
        /// GetProperty after disposal, are logged as warnings and do not stop the consumer loop.
        /// </summary>
        private void Consume(string name, WatcherChangeTypes changeType)
        {
            try
            {
                if (!_properties.TryGetValue(name, out var property))
                {
                    if (changeType == WatcherChangeTypes.Created || changeType == WatcherChangeTypes.Changed)
                    {
                        property = ((IPropertyStore)this).GetProperty(name) as Property;
                        if (property != null)
                        {
                            // GetProperty has already added the property through
                            // LoadOrCreateProperty, so this TryAdd normally finds the key present
                            // and leaves the cache as it is.
                            _properties.TryAdd(name, property);
                        }
                    }
                }

                if (property != null)
                {
                    if (changeType == WatcherChangeTypes.Deleted)
                    {
                        // A deleted property is marked deleted and evicted before the
                        // notification, so listeners see it already removed from the cache.
                        property.Delete(false);
                        _properties.TryRemove(name, out Property _);
                    }

                    PropertyChanged(property, changeType);
                }
            }
            catch (Exception ex)
            {
                HmgLogger.Warn(ex, ex.Message);
            }
        }

        private void PropertyChanged(Property property, WatcherChangeTypes changeType)
        {
            // One event-args object goes to all three receivers in order: the property itself,
            // then managed subscribers with this store as sender, then COM subscribers.
            var pcea = new PropertyChangeEventArgs(this, property, changeType);
            property.PropertyChanged(pcea);
            Extensions.PropertyChanged(PropertyChangedInternal, this, pcea);
            Extensions.PropertyChanged(ComPropertyChangedInternal, pcea);
        }

        /// <summary>
        /// Private backing events let the two explicit interface events share one set of
        /// subscribers each, and PropertyChanged raises them directly.
        /// </summary>
        private event EventHandler<PropertyChangeEventArgs> PropertyChangedInternal;
        event EventHandler<PropertyChangeEventArgs> IPropertyStore.PropertyChanged
        {
            add => PropertyChangedInternal += value;
            remove => PropertyChangedInternal -= value;
        }

        private event COM.OnPropertyChanged ComPropertyChangedInternal;
        event COM.OnPropertyChanged COM.IPropertyStore.PropertyChanged
        {
            add => ComPropertyChangedInternal += value;
            remove => ComPropertyChangedInternal -= value;
        }

        private void OnChanged(object source, FileSystemEventArgs e)
        {
            // The key is the file name without extension, so "Volume.ps" becomes "Volume",
            // matching the names used by the cache.
            NotifyConsumerTask(Path.GetFileNameWithoutExtension(e.Name), e.ChangeType);
        }

        private void OnRenamed(object source, RenamedEventArgs e)
        {
        }

        private void OnError(object sender, ErrorEventArgs e)
        {
            try
            {
                // Doubles from 16 KB to 32, 64 and then 128 KB. At 128 KB the test fails, so
                // growth stops there.
                if (_watcher.InternalBufferSize <= 64 * 1024)
                {
                    _watcher.InternalBufferSize *= 2;
                }
            }
            catch (FileNotFoundException)
            {
            }
        }

        string IPropertyStore.Name => _name;

        IProperty IPropertyStore.GetProperty(string name)
        {
            // The Enum overloads skip their own disposed check but reach it by calling these
            // string overloads.
            CheckIfObjectIsDisposed();
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }
            return LoadOrCreateProperty(name, null, PropertyCreator.Load, null);
        }

        IProperty IPropertyStore.GetProperty(Enum name)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }
            // ToString gives the enum member's name, so a value named Volume looks up "Volume".
            return ((IPropertyStore)this).GetProperty(name.ToString());
        }

        IProperty IPropertyStore.CreateProperty(string name, PropertyValue defaultValue)
        {
            CheckIfObjectIsDisposed();
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }
            if (defaultValue == null)
            {
                throw new ArgumentNullException(nameof(defaultValue));
            }
            return LoadOrCreateProperty(name, defaultValue, null, PropertyCreator.Create);
        }

        IProperty IPropertyStore.CreateProperty(Enum name, PropertyValue defaultValue)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }
            return ((IPropertyStore)this).CreateProperty(name.ToString(), defaultValue);
        }

        IProperty IPropertyStore.GetOrCreateProperty(string name, PropertyValue defaultValue)
        {
            CheckIfObjectIsDisposed();
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }
            if (defaultValue == null)
            {
                throw new ArgumentNullException(nameof(defaultValue));
            }
            return LoadOrCreateProperty(name, defaultValue, null, PropertyCreator.LoadOrCreate);
        }

        IProperty IPropertyStore.GetOrCreateProperty(Enum name, PropertyValue defaultValue)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }
            return ((IPropertyStore)this).GetOrCreateProperty(name.ToString(), defaultValue);
        }

        private Property LoadOrCreateProperty(string name, PropertyValue value,
            Func<string, string, Property> load, Func<string, string, PropertyValue, Property> create)
        {
            // The name is validated before the lock is taken, so a bad name throws without
            // blocking other callers.
            PropertyName.Check(name);

            lock (this)
            {
                _properties.TryGetValue(name, out var property);

                // Only the cache is checked here: a cached name makes Create return null instead
                // of replacing the existing property.
                if (create == PropertyCreator.Create && property != null)
                {
                    return null;
                }

                if (property == null)
                {
                    // Callers pass exactly one delegate: GetProperty passes load and no value,
                    // while CreateProperty and GetOrCreateProperty pass create. Both receive the
                    // watched directory as their path.
                    property = load != null ?
                        load(_watcher.Path, name) :
                        create(_watcher.Path, name, value);

                    if (property == null)
                    {
                        return null;
                    }

                    // TryAdd can fail even under this lock, because Consume writes the cache
                    // without it; in that case the caller gets null rather than a second instance.
                    if (_properties.TryAdd(name, property))
                    {
                        return property;
                    }

                    return null;
                }

                // A cached property is returned as it is for Load and LoadOrCreate, and the
                // supplied default value is ignored.
                return property;
            }
        }

        private void CheckIfObjectIsDisposed()
        {
            if (_disposed)
            {
                // The exception message carries the store's type name, as returned by
                // GetType().ToString().
                throw new ObjectDisposedException(GetType().ToString());
            }
        }
    }
}
