// Stand-in for Android (Xamarin.Android's ISharedPreferences): one XML file per name under
// <dataDir>/shared_prefs/, in Android's format; Apply and Commit write it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Android.Content
{
    public interface ISharedPreferences : Android.Runtime.IJavaObject
    {
        string GetString(string key, string defValue);
        int GetInt(string key, int defValue);
        bool GetBoolean(string key, bool defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor : Android.Runtime.IJavaObject
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        void Apply();
        bool Commit();
    }

    public enum FileCreationMode
    {
        Private = 0,
        Append = 32768,
    }
}

namespace AndroidStub
{
    /// <summary>A preferences file. Values keep their Android type (string, int, long, float, boolean); a seeded
    /// value is read as whatever type the app asks for.</summary>
    internal sealed class SharedPreferencesFile : Java.Lang.Object, Android.Content.ISharedPreferences
    {
        static readonly Dictionary<string, SharedPreferencesFile> _open = new Dictionary<string, SharedPreferencesFile>();
        readonly string _path;
        readonly Dictionary<string, (string Type, string Value)> _values = new Dictionary<string, (string, string)>();

        SharedPreferencesFile(string path)
        {
            _path = path;
            if (File.Exists(path))
            {
                foreach (XElement element in XDocument.Load(path).Root.Elements())
                {
                    string value = element.Name.LocalName == "string" ? element.Value : (string)element.Attribute("value");
                    _values[(string)element.Attribute("name")] = (element.Name.LocalName, value);
                }
            }
        }

        static string PathOf(string name) => Path.Combine(Host.DataDir, "shared_prefs", name + ".xml");

        internal static SharedPreferencesFile Open(string name)
        {
            lock (_open)
            {
                string path = PathOf(name);
                if (!_open.TryGetValue(path, out SharedPreferencesFile file))
                    _open[path] = file = new SharedPreferencesFile(path);
                return file;
            }
        }

        internal static bool Delete(string name)
        {
            lock (_open)
            {
                string path = PathOf(name);
                _open.Remove(path);
                if (!File.Exists(path))
                    return false;
                File.Delete(path);
                return true;
            }
        }

        /// <summary>Writes KEY=VALUE pairs as the host's seed (booleans and integers typed, the rest strings).</summary>
        internal static void Seed(string name, IDictionary<string, string> values)
        {
            SharedPreferencesFile file = Open(name);
            lock (file._values)
            {
                foreach (var pair in values)
                {
                    string type = bool.TryParse(pair.Value, out _) ? "boolean" : int.TryParse(pair.Value, out _) ? "int" : "string";
                    file._values[pair.Key] = (type, pair.Value);
                }
            }
            file.Write();
        }

        void Write()
        {
            XElement root = new XElement("map");
            lock (_values)
            {
                foreach (var pair in _values.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    var element = new XElement(pair.Value.Type, new XAttribute("name", pair.Key));
                    if (pair.Value.Type == "string")
                        element.Value = pair.Value.Value ?? "";
                    else
                        element.Add(new XAttribute("value", pair.Value.Value));
                    root.Add(element);
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            new XDocument(new XDeclaration("1.0", "utf-8", "yes"), root).Save(_path);
        }

        string Raw(string key)
        {
            lock (_values)
                return _values.TryGetValue(key, out var value) ? value.Value : null;
        }

        public string GetString(string key, string defValue) => Raw(key) ?? defValue;

        /// <summary>
        /// A stored value is returned whenever its text parses, whatever type it was written with,
        /// and the default otherwise; Android throws ClassCastException when the stored type
        /// differs from the one asked for.
        /// </summary>
        public int GetInt(string key, int defValue) => int.TryParse(Raw(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : defValue;

        public bool GetBoolean(string key, bool defValue) => bool.TryParse(Raw(key), out bool value) ? value : defValue;

        public Android.Content.ISharedPreferencesEditor Edit() => new Editor(this);

        sealed class Editor : Java.Lang.Object, Android.Content.ISharedPreferencesEditor
        {
            readonly SharedPreferencesFile _file;
            readonly Dictionary<string, (string Type, string Value)> _changes = new Dictionary<string, (string, string)>();

            internal Editor(SharedPreferencesFile file)
            {
                _file = file;
            }

            Android.Content.ISharedPreferencesEditor Put(string key, string type, string value)
            {
                _changes[key] = (type, value);
                return this;
            }

            public Android.Content.ISharedPreferencesEditor PutString(string key, string value) => Put(key, "string", value);
            public Android.Content.ISharedPreferencesEditor PutInt(string key, int value) => Put(key, "int", value.ToString(CultureInfo.InvariantCulture));
            public Android.Content.ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, "boolean", value ? "true" : "false");

            /// <summary>
            /// Apply writes the file before returning; on Android Apply updates memory at once and
            /// writes to disk in the background.
            /// </summary>
            public void Apply() => Commit();

            public bool Commit()
            {
                lock (_file._values)
                {
                    foreach (var change in _changes)
                    {
                        if (change.Value.Type == null || change.Value.Value == null)
                            _file._values.Remove(change.Key);
                        else
                            _file._values[change.Key] = change.Value;
                    }
                }
                _file.Write();
                // True is always returned; a failed write throws from Write instead of giving
                // false as Android's Commit does.
                return true;
            }
        }
    }
}
