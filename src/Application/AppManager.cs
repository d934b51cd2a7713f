/*
 * Holds process-wide state as static members: the current Settings object, the base Android
 * context, tuning constants, database file paths and a printer slot guarded by a semaphore.
 * Initialize must run before any member that reads BaseContext, such as PackageName, AppTitle or
 * the toast methods, because these dereference it without a check; only HasPermission handles a
 * missing context. Toasts are built and shown on the main looper through a posted Handler, and
 * cancellable ones are tracked by Guid in a dictionary until a delayed task removes them.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using MiniReader.Application.Event;
using SPORTident;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MiniReader.Application
{
    internal static class AppManager
    {
        // Fields
        private static readonly Dictionary<Guid, Android.Widget.Toast> _cancellableToasts = new Dictionary<Guid, Android.Widget.Toast>();
        public static Settings Settings { get; private set; } = new Settings();
        public static readonly TimeSpan EXIT_SESSION_TAP_INTERVAL = new TimeSpan(0, 0, 0, 0, 2000);

        public const string PARAMETER_NAME_START_WITH_EVENT_SETUP = "StartWithEventSetup";
        public const string TAG = "AppManager";

        private const string NAME_EVENTDATADATABASE = "events.db";
        private const string NAME_STATICDATADATABASE = "static.db";

        public const int TIMEOUT_MANUAL_UPLOAD_MS = 20000;
        public const int TIMEOUT_AUTOMATIC_UPLOAD_MS = 15000;
        public const int AUTOMATIC_UPLOAD_INTERVAL_AFTER_COMPLETION_MS = 1000;

        public const bool AUTOMATIC_UPLOAD_FAST_RETRY_OPTION = true;

        public const bool UPLOAD_USE_GZIP_COMPRESSION = true;

        public const int TRIGGER_PUNCH_DUPLICATE_BUFFER = 10000;
        public const int PUNCH_COLLECTOR_MAX_COUNT = 256;
        public const int PUNCH_COLLECTOR_MAX_TIME_MS = 200;

        public static global::MiniReader.Application.Printing.BluetoothPrinter Printer = null;
        /// <summary>
        /// Initial and maximum count are both 1, so at most one holder owns the printer at a time.
        /// </summary>
        public static SemaphoreSlim PrinterSemaphore = new SemaphoreSlim(1, 1);

        public static bool UseDeciseconds = false;


        /// <summary>
        /// Fixed to Orienteering, so AppTitle returns the Orienteering name and the USB device
        /// limit is 2 unless debugging is on.
        /// </summary>
        public static AppVariant AppVariant { get { return AppVariant.Orienteering; } }
        public static Context BaseContext { get; private set; }
        public static string PackageName { get { return BaseContext.ApplicationContext.PackageName; } }
        public static string VersionName { get { return BaseContext.ApplicationContext.PackageManager.GetPackageInfo(BaseContext.ApplicationContext.PackageName, 0).VersionName; } }
        public static int VersionCode { get { return BaseContext.ApplicationContext.PackageManager.GetPackageInfo(BaseContext.ApplicationContext.PackageName, 0).VersionCode; } }


        public static void Initialize(Context baseContext)
        {
            BaseContext = baseContext;
        }

        public static string AppTitle
        {
            get
            {
                switch (AppVariant)
                {
                    case AppVariant.MobileReader: return BaseContext.GetString(Resource.String.app_name_MobileReader);
                    case AppVariant.Orienteering: return BaseContext.GetString(Resource.String.app_name_Orienteering);
                }
                return BaseContext.GetString(Resource.String.app_name);
            }
        }

        public static string AppTitleWithAppAppended
        {
            get
            {
                // Example: a title 'Reader' becomes 'Reader App', while 'Reader App' is returned
                // unchanged, so the suffix is never doubled.
                return AppTitle.EndsWith("App") ? AppTitle : AppTitle + " App";
            }
        }
        
        public static void ShowToastShort(string text)
        {
            ShowToast(text, ToastLength.Short);
        }

        public static void ShowToastLong(string text)
        {
            ShowToast(text, ToastLength.Long);
        }

        public static void ShowDebugToast(string text)
        {
            // Skipped entirely unless debugging is enabled. The brackets mark debug output, e.g.
            // 'sync' shows as '[ sync ]'.
            if (!AppManager.Settings.DebuggingEnabled) return;
            ShowToastShort("[ " + text + " ]");
        }

        public static Guid ShowCancellableToastShort(string text)
        {
            return ShowCancellableToast(text, ToastLength.Short);
        }
        
        public static Guid ShowCancellableToastLong(string text)
        {
            return ShowCancellableToast(text, ToastLength.Long);
        }
        public static void CancelToast(Guid guid)
        {
            // Unknown, expired or not-yet-registered Guids return silently. A Guid is in the
            // dictionary only after the posted show callback has run and before its removal delay
            // ends.
            if (!_cancellableToasts.TryGetValue(guid, out Toast toast)) return;

            using (var handler = new Handler(Looper.MainLooper))
            {
                // Cancel is posted to the main looper, the same thread that created and showed the
                // toast.
                handler.Post(() => { toast.Cancel(); });
            }
        }

        private static void ShowToast(string text, ToastLength toastLength)
        {
            using (var handler = new Handler(Looper.MainLooper))
            {
                handler.Post(() => { Toast.MakeText(BaseContext, text, toastLength).Show(); });
            }
        }
        
        private static Guid ShowCancellableToast(string text, ToastLength toastLength)
        {
            // The Guid is created and returned before the toast exists, so callers get an id at
            // once even though registration happens later on the main thread.
            var guid = Guid.NewGuid();
            using (var handler = new Handler(Looper.MainLooper))
            {
                handler.Post(() => {
                    var toast = Toast.MakeText(BaseContext, text, toastLength);
                    _cancellableToasts[guid] = toast;
                    toast.Show();
                    // After 7500 ms for Short or 12000 ms otherwise, the entry is dropped and
                    // CancelToast with this Guid does nothing.
                    Task.Delay(toastLength == ToastLength.Short ? 7500 : 12000).ContinueWith(t => _cancellableToasts.Remove(guid));
                });
            }
            return guid;
        }

        public static void SetFactoryDefaultSettings()
        {
            // Replaces the instance rather than resetting its fields, so code still holding the
            // previous Settings reference keeps the old values.
            Settings = new Settings();
        }

        public static string LanguageCode { get; private set; }

        public static void SetLanguageCodeOnStartup(string languageCode)
        {
            // Stored once at startup; configuration changes later reapply this same code.
            LanguageCode = languageCode;
        }

        public static string PrivateFolderPath
        {
            // Resolves to the app's private documents folder. Both database paths and the log
            // folder are built under it, e.g. the event database becomes that folder plus
            // '/events.db'.
            get { return System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments); }
        }

        public static string EventDatabasePath
        {
            get { return $"{PrivateFolderPath}/{NAME_EVENTDATADATABASE}"; }
        }

        public static string StaticDatabasePath
        {
            get { return $"{PrivateFolderPath}/{NAME_STATICDATADATABASE}"; }
        }


        public static bool HasPermissions(string[] permissions)
        {
            // Stops at the first permission not granted. An empty array skips the loop and returns
            // true.
            foreach (string permission in permissions)
                if (!HasPermission(permission))
                    return false;

            return true;
        }

        public static bool HasPermission(string permission)
        {
            // Before Initialize there is no context to ask, so every permission reads as not
            // granted.
            if (BaseContext == null)
                return false;

            return BaseContext.CheckSelfPermission(permission) == Android.Content.PM.Permission.Granted;
        }

        public static Type CurrentActivity { get; set; }
        public static Type LastActivity { get; set; }

        public static int MaximumNumberOfAcceptedUsbDevices
        {
            get
            {
                // Debugging raises the limit to 10 regardless of variant. Otherwise Orienteering
                // allows 2 and any other variant 6.
                if (Settings.DebuggingEnabled) return 10;
                if (AppVariant == AppVariant.Orienteering) return 2;
                else return 6;
            }
        }
    }
}
