// Stand-in for Android (Xamarin.Android's Android.Content.Context and ContextWrapper). One app process: every
// context shares the app's resources, preferences, folders and the host's activity and service managers.
using System;
using Android.Runtime;

namespace Android.Content
{
    public abstract partial class Context : Java.Lang.Object
    {
        public const string ConnectivityService = "connectivity";
        public const string InputMethodService = "input_method";
        public const string LayoutInflaterService = "layout_inflater";
        public const string NotificationService = "notification";
        public const string PowerService = "power";
        public const string UsbService = "usb";
        public const string WindowService = "window";
        public const string DownloadService = "download";

        protected Context()
        {
        }

        protected Context(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
        {
        }

        public virtual Context ApplicationContext => AndroidStub.Host.Application;

        public override string ToString() => GetType().FullName;
    }

    public class ContextWrapper : Context
    {
        Context _base;

        public ContextWrapper(Context baseContext)
        {
            _base = baseContext;
        }

        protected ContextWrapper(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
        {
        }

        public Context BaseContext => _base;

        protected virtual void AttachBaseContext(Context baseContext)
        {
            if (_base != null)
                throw new InvalidOperationException("Base context already set");
            _base = baseContext;
        }

        internal void AttachBaseContextInternal(Context baseContext) => AttachBaseContext(baseContext);
    }

    public sealed class ComponentName : Java.Lang.Object
    {
        public ComponentName(Context context, Type type)
        {
            Type = type;
            PackageName = context?.PackageName;
        }

        public Type Type { get; }

        public string PackageName { get; }

        public string ClassName => Type?.FullName;

        public override string ToString() => "ComponentInfo{" + PackageName + "/" + ClassName + "}";
    }
}

namespace Android.Content
{
    public abstract partial class Context
    {
        public virtual string PackageName => AndroidStub.Host.PackageName;

        public virtual void StartActivity(Intent intent) => AndroidStub.ActivityManager.Start(this, intent, -1, null);

        public virtual ComponentName StartService(Intent intent) => AndroidStub.ServiceManager.Start(this, intent);

        public virtual bool StopService(Intent intent) => AndroidStub.ServiceManager.Stop(intent);

        public virtual bool BindService(Intent intent, IServiceConnection connection, Bind flags) => AndroidStub.ServiceManager.Bind(this, intent, connection, flags);

        public virtual void UnbindService(IServiceConnection connection) => AndroidStub.ServiceManager.Unbind(connection);

        public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) => AndroidStub.Broadcasts.Register(receiver, filter);

        public virtual void UnregisterReceiver(BroadcastReceiver receiver) => AndroidStub.Broadcasts.Unregister(receiver);

        public virtual Java.Lang.Object GetSystemService(string name)
        {
            Java.Lang.Object service = AndroidStub.SystemServices.Get(this, name);
            if (service == null)
                GetOtherSystemService(name, ref service);
            return service;
        }

        /// <summary>Hook for system services of the stand-in's other files (USB, Bluetooth, downloads).</summary>
        partial void GetOtherSystemService(string name, ref Java.Lang.Object service);
    }

    public interface IServiceConnection : Android.Runtime.IJavaObject
    {
        void OnServiceConnected(ComponentName name, Android.OS.IBinder service);

        void OnServiceDisconnected(ComponentName name);
    }

    [Flags]
    public enum Bind
    {
        None = 0,
        AutoCreate = 1,
    }
}

namespace Android.Content
{
    public abstract partial class Context
    {
        public virtual Android.Content.Res.Resources Resources => Android.Content.Res.Resources.Shared;

        public string GetString(int resId) => Resources.GetString(resId);

        /// <summary>
        /// The theme id is ignored and nothing changes; on Android this applies the given theme to
        /// the context.
        /// </summary>
        public virtual void SetTheme(int resid)
        {
        }

        public virtual Java.IO.File CacheDir => Folder("cache");

        static Java.IO.File Folder(string name)
        {
            string path = System.IO.Path.Combine(AndroidStub.Host.DataDir, name);
            System.IO.Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }

        public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => AndroidStub.SharedPreferencesFile.Open(name);

        public virtual bool DeleteSharedPreferences(string name) => AndroidStub.SharedPreferencesFile.Delete(name);

        public virtual Android.Content.PM.PackageManager PackageManager => Android.Content.PM.PackageManager.Instance;

        /// <summary>
        /// Every permission is reported as Granted; on Android a permission the app has not been
        /// granted gives Denied.
        /// </summary>
        public virtual Android.Content.PM.Permission CheckSelfPermission(string permission) => Android.Content.PM.Permission.Granted;
    }
}
