// Stand-in for Android (Xamarin.Android's Android.Resource, Android.Manifest, Android.Util, Android.Graphics.Color
// and the other small value types): framework ids with the real framework values.
using System;

namespace Android
{
    public sealed class Resource
    {
        public sealed class Id
        {
            public const int Home = 16908332;
            public const int Content = 16908290;
            public const int Text1 = 16908308;
            public const int Text2 = 16908309;
            public const int List = 16908298;
            public const int Button1 = 16908313;
            public const int Button2 = 16908314;
            public const int Button3 = 16908315;
            public const int Message = 16908299;
        }
    }

    public static class Manifest
    {
        public static class Permission
        {
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
            public const string RequestIgnoreBatteryOptimizations = "android.permission.REQUEST_IGNORE_BATTERY_OPTIMIZATIONS";
        }
    }
}

namespace Android.Util
{
    public class DisplayMetrics : Java.Lang.Object
    {
        /// <summary>
        /// A new DisplayMetrics here already holds a 1080 by 1920 pixel screen at density 2.625
        /// (420 dpi), unlike Android, where a new one holds zeros until the system fills it.
        /// </summary>
        public int WidthPixels { get; set; } = 1080;
        public int HeightPixels { get; set; } = 1920;
        public float Density { get; set; } = 2.625f;
        public int DensityDpi { get; set; } = 420;
    }

    public interface IAttributeSet : Android.Runtime.IJavaObject
    {
        string GetAttributeValue(string namespaceUri, string name);
    }

    public static class Log
    {
        static int Write(string level, string tag, string message)
        {
            if (AndroidStub.Host.LogToConsole)
                Console.Error.WriteLine(level + "/" + tag + ": " + message);
            // Always returns 0 and writes to standard error only when the host turns on console
            // logging, unlike Android's Log, which writes to logcat and returns the number of
            // bytes written.
            return 0;
        }

        public static int Verbose(string tag, string message) => Write("V", tag, message);
        public static int Debug(string tag, string message) => Write("D", tag, message);
        public static int Info(string tag, string message) => Write("I", tag, message);
        public static int Warn(string tag, string message) => Write("W", tag, message);
        public static int Warn(string tag, Java.Lang.Throwable throwable, string message) => Write("W", tag, message + " " + throwable);
        public static int Error(string tag, string message) => Write("E", tag, message);
        public static int Error(string tag, Java.Lang.Throwable throwable, string message) => Write("E", tag, message + " " + throwable);
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        readonly int _argb;

        public Color(int argb)
        {
            _argb = argb;
        }

        public byte R => (byte)(_argb >> 16);
        public byte G => (byte)(_argb >> 8);
        public byte B => (byte)_argb;

        public int ToArgb() => _argb;

        public static Color Black => new Color(unchecked((int)0xff000000));
        public static Color White => new Color(unchecked((int)0xffffffff));
        public static Color Gray => new Color(unchecked((int)0xff808080));
        public static Color DarkGray => new Color(unchecked((int)0xffa9a9a9));

        public override string ToString() => "#" + ((uint)_argb).ToString("x8");
    }

    /// <summary>Bare base of the text paint (drawing itself belongs to the graphics part of the stand-in).</summary>
    public partial class Paint : Java.Lang.Object
    {
    }

    public sealed class Typeface : Java.Lang.Object
    {
        public static Typeface Default { get; } = new Typeface();
    }

    public enum TypefaceStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldItalic = 3,
    }

    public sealed class Rect : Java.Lang.Object
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public int Width() => Right - Left;

        public bool Contains(int x, int y) => Left < Right && Top < Bottom && x >= Left && x < Right && y >= Top && y < Bottom;
    }

    public class PointF : Java.Lang.Object
    {
        public PointF(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float X { get; set; }
        public float Y { get; set; }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        public Android.Graphics.Rect Bounds { get; } = new Android.Graphics.Rect();
    }
}
