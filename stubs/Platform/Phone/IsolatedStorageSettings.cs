// Stand-in for the phone's System.IO.IsolatedStorage.IsolatedStorageSettings: the app's settings,
// kept in the file __ApplicationSettings of the app's local folder, each value with its type.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace System.IO.IsolatedStorage
{
    /// <summary>
    /// Keeps settings in memory, written on Save as JSON with each value's assembly-qualified type;
    /// loading skips entries whose type no longer resolves. Unlike the phone's class, the indexer
    /// only sets, lacking the getter that throws KeyNotFoundException, and Add, Contains and Count
    /// are absent.
    /// </summary>
    public sealed class IsolatedStorageSettings
    {
        static IsolatedStorageSettings _applicationSettings;
        static readonly object _gate = new object();

        readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        readonly string _file;

        IsolatedStorageSettings(string file)
        {
            _file = file;
            if (!File.Exists(file))
                return;
            var stored = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(File.ReadAllText(file));
            foreach (var entry in stored)
            {
                var type = Type.GetType(entry.Value[0]);
                if (type != null)
                    _values[entry.Key] = JsonConvert.DeserializeObject(entry.Value[1], type);
            }
        }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                lock (_gate)
                {
                    if (_applicationSettings == null)
                        _applicationSettings = new IsolatedStorageSettings(Path.Combine(Platform.PhoneStorage.Folder("Local"), "__ApplicationSettings"));
                    return _applicationSettings;
                }
            }
        }

        /// <summary>
        /// Drops the settings held in memory, so the next use loads them from the file again,
        /// as after the app is restarted. For tests.
        /// </summary>
        internal static void Reload()
        {
            lock (_gate)
                _applicationSettings = null;
        }

        public object this[string key]
        {
            set { lock (_values) _values[key] = value; }
        }

        public bool Remove(string key)
        {
            lock (_values) return _values.Remove(key);
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            lock (_values)
            {
                object stored;
                if (_values.TryGetValue(key, out stored) && stored is T)
                {
                    value = (T)stored;
                    return true;
                }
            }
            value = default(T);
            return false;
        }

        public void Save()
        {
            var stored = new Dictionary<string, string[]>();
            lock (_values)
            {
                foreach (var entry in _values)
                {
                    if (entry.Value != null)
                        stored[entry.Key] = new[] { entry.Value.GetType().AssemblyQualifiedName, JsonConvert.SerializeObject(entry.Value) };
                }
            }
            File.WriteAllText(_file, JsonConvert.SerializeObject(stored, Formatting.Indented));
        }
    }
}
