// Stand-in for Android (Xamarin.Android's Android.OS): Bundle, parcelables and binders.
using System;
using System.Collections.Generic;

namespace Android.OS
{
    public interface IParcelable : Android.Runtime.IJavaObject
    {
    }

    public class Bundle : Java.Lang.Object, IParcelable
    {
        readonly Dictionary<string, object> _items = new Dictionary<string, object>();

        public Bundle()
        {
        }

        public Bundle(Bundle other)
        {
            foreach (var pair in other._items)
                _items[pair.Key] = pair.Value;
        }

        internal IEnumerable<KeyValuePair<string, object>> Items => _items;

        internal bool IsEmpty => _items.Count == 0;

        public ICollection<string> KeySet() => _items.Keys;

        public bool ContainsKey(string key) => _items.ContainsKey(key);

        public void Remove(string key) => _items.Remove(key);

        internal void Put(string key, object value) => _items[key] = value;

        public object Get(string key) => _items.TryGetValue(key, out object value) ? value : null;

        /// <summary>
        /// Any stored value gives its ToString here, and GetCharSequence below wraps it the same
        /// way; Android gives null when the value under the key is not a string.
        /// </summary>
        public string GetString(string key) => Get(key)?.ToString();

        public Java.Lang.ICharSequence GetCharSequence(string key)
        {
            object value = Get(key);
            return value == null ? null : value as Java.Lang.ICharSequence ?? new Java.Lang.String(value.ToString());
        }

        public int GetInt(string key, int defaultValue = 0) => Get(key) is int value ? value : defaultValue;
        public bool GetBoolean(string key, bool defaultValue = false) => Get(key) is bool value ? value : defaultValue;
    }

    public sealed class PersistableBundle : Java.Lang.Object
    {
    }

    public interface IBinder : Android.Runtime.IJavaObject
    {
    }

    public class Binder : Java.Lang.Object, IBinder
    {
    }
}
