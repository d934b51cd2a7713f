// Stand-in for Android (Xamarin.Android's Java.Util, Android.OS.LocaleList): locales and UUIDs.
using System;
using System.Collections.Generic;

namespace Java.Util
{
    public sealed class Locale : Java.Lang.Object
    {
        public Locale(string language) : this(language, "")
        {
        }

        public Locale(string language, string country)
        {
            // A null language or country becomes empty here, where Java's Locale throws
            // NullPointerException.
            Language = (language ?? "").ToLowerInvariant();
            Country = (country ?? "").ToUpperInvariant();
        }

        public static Locale Default { get; set; } = new Locale("en", "US");

        public string Language { get; }

        public string Country { get; }

        public override string ToString() => Country.Length == 0 ? Language : Language + "_" + Country;

        public override bool Equals(object obj) => obj is Locale other && other.Language == Language && other.Country == Country;

        public override int GetHashCode() => ToString().GetHashCode();
    }

    public sealed class UUID : Java.Lang.Object
    {
        UUID(Guid value)
        {
            Value = value;
        }

        public Guid Value { get; }

        /// <summary>
        /// A malformed string throws .NET's FormatException here, where Java's UUID.fromString
        /// throws IllegalArgumentException.
        /// </summary>
        public static UUID FromString(string text) => new UUID(Guid.Parse(text));

        public override string ToString() => Value.ToString();
    }
}

namespace Android.OS
{
    public sealed class LocaleList : Java.Lang.Object
    {
        readonly List<Java.Util.Locale> _locales;

        public LocaleList(params Java.Util.Locale[] locales)
        {
            _locales = new List<Java.Util.Locale>(locales);
        }

        public static LocaleList Default => new LocaleList(Java.Util.Locale.Default);

        public Java.Util.Locale Get(int index) => _locales[index];

        public int Size() => _locales.Count;
    }
}
