// Stand-in for Android: placeholders of the core skeleton (inflation, layout pass, input, dialogs, system services), replaced by the full files.
using Android.Content;
using Android.Views;
namespace AndroidStub
{
    internal static class LayoutInflation
    {
        internal static void ApplyViewAttributes(View view, Android.Util.IAttributeSet attrs) { }
        internal static View Inflate(Context context, int resource, ViewGroup root, bool attach) => null;
    }
    internal static class LayoutPass { internal static void Request() { } }
    public static class Input { internal static bool DeliverTouch(MotionEvent e) => false; }
    internal static class Dialogs { internal static void CloseAll(Android.App.Activity a) { } }
    internal static class SystemServices { internal static Java.Lang.Object Get(Context c, string name) => null; }
}
namespace Android.Support.V7.Widget
{
    public class Toolbar : ViewGroup
    {
        public Toolbar(Context context) : base(context) { }
        public Toolbar(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
        public string Title { get; set; }
    }
}
namespace Android.Net
{
    public class Uri : Java.Lang.Object { }
}
