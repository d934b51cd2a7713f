// Stand-in for Android (Xamarin.Android's Android.Content.Intent and IntentFilter): the target class or action,
// flags, data and extras (kept as .NET values in a Bundle).
using System;
using System.Collections.Generic;
using Android.OS;

namespace Android.Content
{
    public class Intent : Java.Lang.Object, IParcelable
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionSendto = "android.intent.action.SENDTO";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";
        public const string CategoryOpenable = "android.intent.category.OPENABLE";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        Bundle _extras;
        readonly List<string> _categories = new List<string>();

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(Context context, Type type)
        {
            // The context is not used and Component holds the Type alone; on Android the component
            // is a ComponentName whose package comes from the context.
            Component = type;
        }

        public Intent(Intent other)
        {
            Action = other.Action;
            Component = other.Component;
            Flags = other.Flags;
            Data = other.Data;
            Type = other.Type;
            _categories.AddRange(other._categories);
            if (other._extras != null)
                _extras = new Bundle(other._extras);
        }

        public string Action { get; set; }

        /// <summary>The class the intent names (set by SetClass or the constructor), or null.</summary>
        public Type Component { get; set; }

        public ActivityFlags Flags { get; set; }

        public Android.Net.Uri Data { get; set; }

        public string Type { get; set; }

        /// <summary>Null while the intent has no extras, as on Android.</summary>
        public Bundle Extras => _extras == null ? null : new Bundle(_extras);

        public Intent SetClass(Context context, Type type)
        {
            Component = type;
            return this;
        }

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent SetData(Android.Net.Uri data)
        {
            // Type is left as it was; on Android setting the data clears any type set before, and
            // setting the type likewise clears the data, which SetType here does not do.
            Data = data;
            return this;
        }

        public Intent SetType(string type)
        {
            Type = type;
            return this;
        }

        public Intent AddCategory(string category)
        {
            // A category added twice is kept twice; Android keeps categories in a set, so a repeat
            // is dropped.
            _categories.Add(category);
            return this;
        }

        Intent Put(string name, object value)
        {
            if (_extras == null)
                _extras = new Bundle();
            _extras.Put(name, value);
            return this;
        }

        public Intent PutExtra(string name, string value) => Put(name, value);
        public Intent PutExtra(string name, bool value) => Put(name, value);
        public Intent PutExtra(string name, int value) => Put(name, value);
        public Intent PutExtra(string name, byte[] value) => Put(name, value);
        public Intent PutExtra(string name, IParcelable value) => Put(name, value);

        public Intent PutExtras(Intent source)
        {
            if (source._extras != null)
                foreach (var pair in source._extras.Items)
                    Put(pair.Key, pair.Value);
            return this;
        }

        public bool HasExtra(string name) => _extras != null && _extras.ContainsKey(name);

        public void RemoveExtra(string name)
        {
            _extras?.Remove(name);
            if (_extras != null && _extras.IsEmpty)
                _extras = null;
        }

        public string GetStringExtra(string name) => _extras?.GetString(name);
        public bool GetBooleanExtra(string name, bool defaultValue) => _extras == null ? defaultValue : _extras.GetBoolean(name, defaultValue);
        public int GetIntExtra(string name, int defaultValue) => _extras == null ? defaultValue : _extras.GetInt(name, defaultValue);
        public byte[] GetByteArrayExtra(string name) => _extras?.Get(name) as byte[];
        public string GetCharSequenceExtra(string name) => _extras?.GetCharSequence(name)?.ToString();
        public IParcelable GetParcelableExtra(string name) => _extras?.Get(name) as IParcelable;

        public static Intent CreateChooser(Intent target, string title)
        {
            var chooser = new Intent(ActionChooser);
            chooser.PutExtra(ExtraIntent, target);
            chooser.PutExtra(ExtraTitle, title);
            return chooser;
        }

        public override string ToString()
        {
            return "Intent { " + (Action != null ? "act=" + Action + " " : "") + (Data != null ? "dat=" + Data + " " : "")
                + (Component != null ? "cmp=" + Component.FullName + " " : "") + (_extras != null ? "(has extras) " : "") + "}";
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        NewTask = 0x10000000,
        SingleTop = 0x20000000,
        ClearTop = 0x04000000,
        NoHistory = 0x40000000,
        ClearTask = 0x00008000,
        ReorderToFront = 0x00020000,
    }

    public class IntentFilter : Java.Lang.Object
    {
        readonly List<string> _actions = new List<string>();

        public IntentFilter()
        {
        }

        public IntentFilter(string action)
        {
            _actions.Add(action);
        }

        public void AddAction(string action) => _actions.Add(action);

        public bool HasAction(string action) => _actions.Contains(action);
    }
}
