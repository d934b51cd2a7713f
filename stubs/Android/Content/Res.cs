// Stand-in for Android (Xamarin.Android's Android.Content.Res): strings, plurals, arrays and colours read from the
// app's values files for the configured language; Java-style format arguments (%1$s, %d).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using AndroidStub;

namespace Android.Content.Res
{
    public sealed class Resources : Java.Lang.Object
    {
        static Resources _shared;

        Resources()
        {
        }

        /// <summary>All contexts of the app process share one Resources (and so one configuration).</summary>
        internal static Resources Shared => _shared ?? (_shared = new Resources());

        public Configuration Configuration { get; private set; } = new Configuration();

        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();

        public void UpdateConfiguration(Configuration config, Android.Util.DisplayMetrics metrics)
        {
            // Only the locale list is copied and metrics is ignored; Android also applies the
            // other configuration fields and the metrics.
            Configuration = new Configuration(config);
        }

        XElement Value(int id, string type)
        {
            string name = ResourceTable.NameOf(id, type);
            XElement element = ResourceTable.FindValue(type, name, Configuration.Locale);
            if (element == null)
                throw new NotFoundException("No value for " + type + "/" + name);
            return element;
        }

        public string GetString(int id) => Text(Value(id, "string"));

        public string GetQuantityString(int id, int quantity) => Text(PluralItem(id, quantity));

        public string GetQuantityString(int id, int quantity, params object[] formatArgs) => JavaFormat.Format(GetQuantityString(id, quantity), formatArgs);

        XElement PluralItem(int id, int quantity)
        {
            var items = Value(id, "plurals").Elements("item").ToList();
            // The same split is used for every locale: 1 looks for "one" and anything else, 0
            // included, looks for "other"; Android chooses by the locale's plural rules, which can
            // select items such as "few" or "many".
            string wanted = quantity == 0 ? "zero" : quantity == 1 ? "one" : "other";
            return items.FirstOrDefault(i => (string)i.Attribute("quantity") == wanted && wanted != "zero")
                ?? items.FirstOrDefault(i => (string)i.Attribute("quantity") == "other")
                ?? items.First();
        }

        public int GetColor(int id) => ParseColor(Value(id, "color").Value.Trim());

        /// <summary>
        /// The list has one colour for all states; on Android a colour resource can be a selector
        /// whose colour varies by state.
        /// </summary>
        public ColorStateList GetColorStateList(int id) => ColorStateList.ValueOf(new Android.Graphics.Color(GetColor(id)));

        /// <summary>The text of a string element: references resolved, Android escapes and quotes applied.</summary>
        internal string Text(XElement element)
        {
            string raw = element.Value;
            string trimmed = raw.Trim();
            if (trimmed.StartsWith("@", StringComparison.Ordinal) && !trimmed.Contains(" "))
            {
                int reference = ResourceTable.ParseReference(trimmed);
                if (reference != 0)
                    return GetString(reference);
            }
            return Unescape(raw);
        }

        internal static string Unescape(string raw)
        {
            var text = new StringBuilder();
            bool quoted = false;
            bool space = false;
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c == '\\' && i + 1 < raw.Length)
                {
                    char next = raw[++i];
                    switch (next)
                    {
                        case 'n': text.Append('\n'); break;
                        case 't': text.Append('\t'); break;
                        case 'u':
                            if (i + 4 < raw.Length)
                            {
                                text.Append((char)Convert.ToInt32(raw.Substring(i + 1, 4), 16));
                                i += 4;
                            }
                            break;
                        default: text.Append(next); break;
                    }
                    space = false;
                }
                else if (c == '"')
                {
                    quoted = !quoted;
                }
                else if (!quoted && char.IsWhiteSpace(c))
                {
                    if (!space)
                        text.Append(' ');
                    space = true;
                }
                else
                {
                    text.Append(c);
                    space = false;
                }
            }
            return quoted || raw.Contains("\"") ? text.ToString() : text.ToString().Trim();
        }

        internal static int ParseColor(string value)
        {
            if (value.StartsWith("@", StringComparison.Ordinal))
                return Shared.GetColor(ResourceTable.ParseReference(value));
            string hex = value.TrimStart('#');
            if (hex.Length == 3 || hex.Length == 4)
                hex = string.Concat(hex.Select(ch => new string(ch, 2)));
            if (hex.Length == 6)
                hex = "ff" + hex;
            return unchecked((int)uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture));
        }

        public class NotFoundException : Java.Lang.RuntimeException
        {
            public NotFoundException(string message) : base(message)
            {
            }
        }
    }

    public sealed class Configuration : Java.Lang.Object
    {
        public Configuration()
        {
            Locales = new Android.OS.LocaleList(Java.Util.Locale.Default);
        }

        public Configuration(Configuration other)
        {
            Locales = other.Locales;
        }

        public Android.OS.LocaleList Locales { get; set; }

        public Java.Util.Locale Locale
        {
            get => Locales.Size() > 0 ? Locales.Get(0) : null;
            set => Locales = new Android.OS.LocaleList(value);
        }

        public void SetLocale(Java.Util.Locale locale) => Locale = locale;
    }

    public sealed class ColorStateList : Java.Lang.Object
    {
        ColorStateList(int color)
        {
            DefaultColor = color;
        }

        public int DefaultColor { get; }

        public static ColorStateList ValueOf(Android.Graphics.Color color) => new ColorStateList(color.ToArgb());
    }
}

namespace AndroidStub
{
    /// <summary>Java's String.format for the specifiers Android strings use (%s %d %f %x %c %b %% %n, indexes, width, flags).</summary>
    internal static class JavaFormat
    {
        static readonly Regex Specifier = new Regex(@"%(?:(\d+)\$)?([-#+ 0,(]*)(\d+)?(?:\.(\d+))?([a-zA-Z%])");

        internal static string Format(string format, object[] args)
        {
            if (args == null || args.Length == 0 && !format.Contains("%"))
                return format;
            int next = 0;
            return Specifier.Replace(format, match =>
            {
                char conversion = match.Groups[5].Value[0];
                if (conversion == '%')
                    return "%";
                if (conversion == 'n')
                    return "\n";
                int index = match.Groups[1].Success ? int.Parse(match.Groups[1].Value) - 1 : next++;
                // An index past the end gives null here, which prints as "null"; Java's formatter
                // throws MissingFormatArgumentException instead.
                object arg = index < args.Length ? args[index] : null;
                if (arg is Java.Lang.Object javaObject && !(arg is Java.Lang.ICharSequence))
                    arg = javaObject.ToString();
                string flags = match.Groups[2].Value;
                int precision = match.Groups[4].Success ? int.Parse(match.Groups[4].Value) : -1;
                string text;
                switch (char.ToLowerInvariant(conversion))
                {
                    case 'd':
                        text = Convert.ToInt64(arg, CultureInfo.InvariantCulture).ToString(flags.Contains(",") ? "#,0" : "0", CultureInfo.InvariantCulture);
                        if (flags.Contains("+") && !text.StartsWith("-", StringComparison.Ordinal))
                            text = "+" + text;
                        break;
                    case 'f':
                        // Numbers always use the invariant culture; Android formats with the
                        // configuration's first locale, so under a German locale 1.5 with %.1f
                        // gives 1,5.
                        text = Convert.ToDouble(arg, CultureInfo.InvariantCulture).ToString("F" + (precision < 0 ? 6 : precision), CultureInfo.InvariantCulture);
                        break;
                    case 'x':
                        // An int is widened to long first, so -1 prints as ffffffffffffffff; Java
                        // prints an Integer -1 as ffffffff.
                        text = Convert.ToInt64(arg, CultureInfo.InvariantCulture).ToString("x");
                        break;
                    case 'c':
                        text = Convert.ToChar(arg).ToString();
                        break;
                    case 'b':
                        text = arg == null ? "false" : arg is bool b ? (b ? "true" : "false") : "true";
                        break;
                    default:
                        text = arg?.ToString() ?? "null";
                        if (precision >= 0 && text.Length > precision)
                            text = text.Substring(0, precision);
                        break;
                }
                if (char.IsUpper(conversion))
                    text = text.ToUpperInvariant();
                if (match.Groups[3].Success)
                {
                    int width = int.Parse(match.Groups[3].Value);
                    text = flags.Contains("-") ? text.PadRight(width) : text.PadLeft(width, flags.Contains("0") ? '0' : ' ');
                }
                return text;
            });
        }
    }
}
