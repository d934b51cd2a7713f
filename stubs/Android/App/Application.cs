// Stand-in for Android (Xamarin.Android's Android.App.Application, Service and Android.Views.ContextThemeWrapper).
using System;
using Android.Content;
using Android.OS;
using Android.Runtime;

namespace Android.App
{
    public class Application : ContextWrapper
    {
        public Application() : base(null)
        {
        }

        protected Application(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
        {
        }

        /// <summary>The application context (Xamarin's static Application.Context).</summary>
        public static Context Context => AndroidStub.Host.Application;

        public virtual void OnCreate()
        {
        }

        public virtual void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
        }
    }

    public abstract class Service : ContextWrapper
    {
        protected Service() : base(null)
        {
        }

        public virtual void OnCreate()
        {
        }

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;

        public abstract IBinder OnBind(Intent intent);

        public virtual bool OnUnbind(Intent intent) => false;

        public virtual void OnRebind(Intent intent)
        {
        }

        public virtual void OnTaskRemoved(Intent rootIntent)
        {
        }

        public virtual void OnDestroy()
        {
        }

        public void StartForeground(int id, Notification notification) => AndroidStub.ServiceManager.StartForeground(this, id, notification);

        public void StopForeground(bool removeNotification) => AndroidStub.ServiceManager.StopForeground(this, removeNotification);

        public void StopSelf() => AndroidStub.ServiceManager.StopSelf(this);
    }

    public enum StartCommandResult
    {
        StickyCompatibility = 0,
        Sticky = 1,
        NotSticky = 2,
        RedeliverIntent = 3,
    }

    [Flags]
    public enum StartCommandFlags
    {
        Redelivery = 1,
        Retry = 2,
    }

    public enum Result
    {
        Canceled = 0,
        Ok = -1,
        FirstUser = 1,
    }
}

namespace Android.Views
{
    public class ContextThemeWrapper : ContextWrapper
    {
        public ContextThemeWrapper() : base(null)
        {
        }

        public ContextThemeWrapper(Context baseContext, int themeResId) : base(baseContext)
        {
            ThemeResId = themeResId;
        }

        public int ThemeResId { get; private set; }

        /// <summary>
        /// In this stub, only the id is stored; on Android, SetTheme also applies the theme's
        /// attributes to the context's Theme.
        /// </summary>
        public override void SetTheme(int resid) => ThemeResId = resid;
    }
}
