// Stand-in for Android (Xamarin.Android's Android.Text, Android.Text.Method, Android.Text.Style): spanned text is
// kept as its plain text (HTML tags dropped, line breaks kept); movement and transformation methods are markers.
using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Android.Text
{
    public interface ISpanned : Java.Lang.ICharSequence
    {
    }

    public interface IEditable : Java.Lang.ICharSequence
    {
    }

    public static class Html
    {
        public static ISpanned FromHtml(string source) => FromHtml(source, FromHtmlOptions.ModeLegacy);

        /// <summary>
        /// The flags are ignored and all styling, links and images are dropped, leaving plain text,
        /// where Html.FromHtml returns styled spans.
        /// </summary>
        public static ISpanned FromHtml(string source, FromHtmlOptions flags)
        {
            string text = Regex.Replace(source ?? "", @"\s+", " ");
            text = Regex.Replace(text, @"<\s*br\s*/?\s*>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"</\s*(p|div|h[1-6]|li)\s*>", "\n\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<[^>]*>", "");
            return new SpannableStringBuilder().Append(WebUtility.HtmlDecode(text).Trim('\n', ' '));
        }
    }

    public enum FromHtmlOptions
    {
        ModeLegacy = 0,
        ModeCompact = 63,
    }

    public class SpannableStringBuilder : Java.Lang.Object, ISpanned, IEditable
    {
        readonly StringBuilder _text = new StringBuilder();

        public SpannableStringBuilder()
        {
        }

        public SpannableStringBuilder Append(string text)
        {
            _text.Append(text);
            return this;
        }

        /// <summary>
        /// The span and flags are dropped, and only the text is appended.
        /// </summary>
        public SpannableStringBuilder Append(string text, Java.Lang.Object what, SpanTypes flags) => Append(text);

        public override string ToString() => _text.ToString();
    }

    [Flags]
    public enum SpanTypes
    {
        ExclusiveExclusive = 33,
        ExclusiveInclusive = 34,
        InclusiveExclusive = 17,
        InclusiveInclusive = 18,
    }
}

namespace Android.Text.Method
{
    public interface IMovementMethod : Android.Runtime.IJavaObject
    {
    }

    public interface ITransformationMethod : Android.Runtime.IJavaObject
    {
    }

    public class LinkMovementMethod : Java.Lang.Object, IMovementMethod
    {
        public static LinkMovementMethod Instance { get; } = new LinkMovementMethod();
    }

    public class ScrollingMovementMethod : Java.Lang.Object, IMovementMethod
    {
    }

    public class PasswordTransformationMethod : Java.Lang.Object, ITransformationMethod
    {
    }
}

namespace Android.Text.Style
{
    public class StyleSpan : Java.Lang.Object
    {
        public StyleSpan(Android.Graphics.TypefaceStyle style)
        {
            Style = style;
        }

        public Android.Graphics.TypefaceStyle Style { get; }
    }
}
