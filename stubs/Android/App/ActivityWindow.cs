// Stand-in for Android (Xamarin.Android's Android.App.Activity): the content view, window, options menu and
// permission requests of an activity.
using System;
using System.Linq;
using Android.Content.PM;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    public partial class Activity
    {
        FrameLayout _content;
        Window _window;
        bool _menuRequested;

        internal MenuImpl OptionsMenu { get; private set; }

        /// <summary>The window's content frame (android:id/content) holding the content view.</summary>
        internal FrameLayout ContentRoot
        {
            get
            {
                if (_content == null)
                    _content = new FrameLayout(this) { Id = Android.Resource.Id.Content };
                return _content;
            }
        }

        public virtual void SetContentView(int layoutResID)
        {
            ContentRoot.RemoveAllViews();
            LayoutInflater.Inflate(layoutResID, ContentRoot, true);
        }

        public virtual void SetContentView(View view)
        {
            ContentRoot.RemoveAllViews();
            ContentRoot.AddView(view);
        }

        public View FindViewById(int id) => _content?.FindViewById(id);

        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

        public virtual LayoutInflater LayoutInflater => LayoutInflater.From(this);

        public virtual MenuInflater MenuInflater => new MenuInflater(this);

        public Window Window => _window ?? (_window = new Window(this));

        public IWindowManager WindowManager => AndroidStub.WindowManagerImpl.Instance;

        public View CurrentFocus => AndroidStub.Focus.Current;

        public virtual bool OnCreateOptionsMenu(IMenu menu) => true;

        public virtual bool OnPrepareOptionsMenu(IMenu menu) => true;

        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;

        public virtual void InvalidateOptionsMenu()
        {
            _menuRequested = true;
            AndroidStub.MainThread.Post(BuildOptionsMenu);
        }

        /// <summary>Creates and prepares the options menu, as the action bar does after the activity is shown.</summary>
        internal void BuildOptionsMenu()
        {
            if (IsDestroyed)
                return;
            var menu = new MenuImpl();
            OptionsMenu = OnCreateOptionsMenu(menu) && OnPrepareOptionsMenu(menu) ? menu : null;
        }

        /// <summary>Called after each resume: the first one builds the options menu.</summary>
        internal virtual void OnShown()
        {
            if (!_menuRequested)
                InvalidateOptionsMenu();
        }

        internal virtual void DispatchFragments(AndroidStub.ActivityState state)
        {
        }

        public virtual bool DispatchTouchEvent(MotionEvent ev) => AndroidStub.Input.DeliverTouch(ev);

        public void RequestPermissions(string[] permissions, int requestCode)
        {
            // In this stub, every permission is granted without a prompt, and the result is posted
            // to the main thread; on Android the user is asked and may deny any of them.
            var results = permissions.Select(p => Permission.Granted).ToArray();
            AndroidStub.MainThread.Post(() => OnRequestPermissionsResult(requestCode, permissions, results));
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }
    }
}

namespace Android.Views
{
    public class Window : Java.Lang.Object
    {
        internal Window(Android.Content.Context context)
        {
        }

        public WindowManagerFlags Flags { get; private set; }

        public SoftInput SoftInputMode { get; private set; }

        public void AddFlags(WindowManagerFlags flags) => Flags |= flags;

        public void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;

        public void SetSoftInputMode(SoftInput mode) => SoftInputMode = mode;
    }

    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 0x80,
        Fullscreen = 0x400,
    }

    [Flags]
    public enum SoftInput
    {
        StateUnspecified = 0,
        StateUnchanged = 1,
        StateHidden = 2,
        StateAlwaysHidden = 3,
        StateVisible = 4,
        StateAlwaysVisible = 5,
        AdjustResize = 0x10,
        AdjustPan = 0x20,
    }

    public interface IWindowManager : Android.Runtime.IJavaObject
    {
        Display DefaultDisplay { get; }
    }

    public class Display : Java.Lang.Object
    {
        /// <summary>
        /// Always Rotation0 in this stub, while Android reports the display's current rotation.
        /// </summary>
        public SurfaceOrientation Rotation => SurfaceOrientation.Rotation0;

        /// <summary>
        /// In this stub, this gives the same values as GetRealMetrics; on Android, GetMetrics
        /// leaves out the system decorations such as the navigation bar, so it can report a smaller
        /// size.
        /// </summary>
        public void GetMetrics(Android.Util.DisplayMetrics outMetrics) => GetRealMetrics(outMetrics);

        public void GetRealMetrics(Android.Util.DisplayMetrics outMetrics)
        {
            Android.Util.DisplayMetrics metrics = Android.Content.Res.Resources.Shared.DisplayMetrics;
            outMetrics.WidthPixels = metrics.WidthPixels;
            outMetrics.HeightPixels = metrics.HeightPixels;
            outMetrics.Density = metrics.Density;
            outMetrics.DensityDpi = metrics.DensityDpi;
        }
    }

    public enum SurfaceOrientation
    {
        Rotation0 = 0,
        Rotation90 = 1,
        Rotation180 = 2,
        Rotation270 = 3,
    }

    public class LayoutInflater : Java.Lang.Object
    {
        LayoutInflater(Android.Content.Context context)
        {
            Context = context;
        }

        public Android.Content.Context Context { get; }

        public static LayoutInflater From(Android.Content.Context context) => new LayoutInflater(context);

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        public View Inflate(int resource, ViewGroup root, bool attachToRoot) => AndroidStub.LayoutInflation.Inflate(Context, resource, root, attachToRoot);
    }
}

namespace AndroidStub
{
    internal sealed class WindowManagerImpl : Java.Lang.Object, Android.Views.IWindowManager
    {
        internal static readonly WindowManagerImpl Instance = new WindowManagerImpl();

        public Android.Views.Display DefaultDisplay { get; } = new Android.Views.Display();
    }
}
