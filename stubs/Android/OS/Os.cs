// Stand-in for Android (Xamarin.Android's Android.OS, Android.Net, Android.Provider, Android.Views.InputMethods):
// handlers on the main looper, build version, storage folders, power and network state of a plain phone.
using System;
using Android.Content;
using Android.Views;

namespace Android.OS
{
    public sealed class Looper : Java.Lang.Object
    {
        Looper()
        {
        }

        public static Looper MainLooper { get; } = new Looper();
    }

    /// <summary>A handler of the main looper (the only looper of the app).</summary>
    public class Handler : Java.Lang.Object
    {
        public Handler()
        {
        }

        public Handler(Looper looper)
        {
        }

        public bool Post(Action action)
        {
            AndroidStub.MainThread.Post(action);
            return true;
        }

        public bool PostDelayed(Action action, long delayMillis)
        {
            AndroidStub.MainThread.Post(action, delayMillis);
            return true;
        }
    }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.P;
        }
    }

    public enum BuildVersionCodes
    {
        JellyBeanMr1 = 17,
        Kitkat = 19,
        Lollipop = 21,
        M = 23,
        N = 24,
        O = 26,
        OMr1 = 27,
        P = 28,
    }

    public static class Environment
    {
        public const string DirectoryDownloads = "Download";

        public static Java.IO.File ExternalStorageDirectory
        {
            get
            {
                string path = System.IO.Path.Combine(AndroidStub.Host.DataDir, "sdcard");
                System.IO.Directory.CreateDirectory(path);
                return new Java.IO.File(path);
            }
        }
    }

    public class PowerManager : Java.Lang.Object
    {
        public const string ActionDeviceIdleModeChanged = "android.os.action.DEVICE_IDLE_MODE_CHANGED";
        public const string ActionPowerSaveModeChanged = "android.os.action.POWER_SAVE_MODE_CHANGED";

        public bool IsDeviceIdleMode => false;

        public bool IsInteractive => true;

        public bool IsPowerSaveMode => false;

        /// <summary>A fresh install is not exempted from battery optimisation.</summary>
        public bool IsIgnoringBatteryOptimizations(string packageName) => false;
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string _text;
        readonly System.Uri _uri;

        Uri(string text)
        {
            _text = text;
            System.Uri.TryCreate(text, UriKind.Absolute, out _uri);
        }

        public static Uri Parse(string uriString) => new Uri(uriString);

        public string Scheme => _uri?.Scheme ?? (_text.Contains(":") ? _text.Substring(0, _text.IndexOf(':')) : null);

        public string Host => _uri != null && !string.IsNullOrEmpty(_uri.Host) ? _uri.Host : null;

        public string Path => _uri?.AbsolutePath;

        public string Query => string.IsNullOrEmpty(_uri?.Query) ? null : System.Uri.UnescapeDataString(_uri.Query.Substring(1));

        public string EncodedSchemeSpecificPart => Scheme == null ? _text : _text.Substring(Scheme.Length + 1);

        public override string ToString() => _text;

        public override bool Equals(object obj) => obj is Uri other && other._text == _text;

        public override int GetHashCode() => _text.GetHashCode();
    }

    public class ConnectivityManager : Java.Lang.Object
    {
        public NetworkInfo ActiveNetworkInfo { get; } = new NetworkInfo();
    }

    public class NetworkInfo : Java.Lang.Object
    {
        public bool IsConnected => true;
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionBluetoothSettings = "android.settings.BLUETOOTH_SETTINGS";
        public const string ActionIgnoreBatteryOptimizationSettings = "android.settings.IGNORE_BATTERY_OPTIMIZATION_SETTINGS";
        public const string ActionRequestIgnoreBatteryOptimizations = "android.settings.REQUEST_IGNORE_BATTERY_OPTIMIZATIONS";
    }
}

namespace Android.Views.InputMethods
{
    /// <summary>The soft keyboard; the stand-in has none to show, so requests succeed and change nothing.</summary>
    public class InputMethodManager : Java.Lang.Object
    {
        public bool HideSoftInputFromWindow(Android.OS.IBinder windowToken, HideSoftInputFlags flags) => true;

        public bool ShowSoftInput(View view, ShowFlags flags) => true;
    }

    [Flags]
    public enum HideSoftInputFlags
    {
        None = 0,
        ImplicitOnly = 1,
        NotAlways = 2,
    }

    [Flags]
    public enum ShowFlags
    {
        Implicit = 1,
        Forced = 2,
    }
}

namespace Android.Database.Sqlite
{
    /// <summary>Present so that the namespace the app imports exists; the app stores its data with sqlite-net.</summary>
    public abstract class SQLiteOpenHelper : Java.Lang.Object
    {
    }
}

namespace Android.Views.Animations
{
    /// <summary>Present so that the namespace the app imports exists.</summary>
    public abstract class Animation : Java.Lang.Object
    {
    }
}

namespace Java.Net
{
    /// <summary>Present so that the namespace the app imports exists.</summary>
    public sealed class URLEncoder : Java.Lang.Object
    {
    }
}

namespace Java.Security
{
    /// <summary>Present so that the namespace the app imports exists.</summary>
    public class GeneralSecurityException : Java.Lang.Exception
    {
    }
}

namespace Android.Media
{
    /// <summary>Present so that the app's `using static Android.Media.RingtoneManager` finds its class.</summary>
    public sealed class RingtoneManager : Java.Lang.Object
    {
    }
}
