// Stand-in for Android's app process start (zygote + ActivityThread): the host-side API the Phone console and the
// tests call. The app never sees this namespace.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Runtime;

namespace AndroidStub
{
    public static partial class Host
    {
        static string _dataDir;

        /// <summary>The app's [Application] object once started.</summary>
        public static Application Application { get; private set; }

        /// <summary>The app's data folder (files/, cache/, shared_prefs/ inside).</summary>
        public static string DataDir
        {
            get => _dataDir ?? (_dataDir = Path.Combine(Path.GetTempPath(), "android-data"));
            private set => _dataDir = value;
        }

        /// <summary>Whether Android.Util.Log writes to standard error.</summary>
        public static bool LogToConsole { get; set; }

        public static string PackageName => AppManifest.PackageName;

        /// <summary>
        /// Starts the app as a launcher tap does: creates the [Application] class found in appAssembly with its
        /// (IntPtr, JniHandleOwnership) constructor, calls OnCreate on the main thread, then starts the
        /// [Activity(MainLauncher = true)] with action MAIN and waits until the main thread is idle.
        /// preferences (KEY=VALUE) are written first into the preferences file preferencesName (default: the package name).
        /// </summary>
        public static Application Start(Assembly appAssembly, string dataDir, IDictionary<string, string> preferences = null, string preferencesName = null)
        {
            if (Application != null)
                throw new InvalidOperationException("The app is already started in this process.");
            DataDir = Path.GetFullPath(dataDir);
            foreach (string folder in new[] { "files", "cache", "shared_prefs" })
                Directory.CreateDirectory(Path.Combine(DataDir, folder));
            // On Android the .NET personal folder is the app's files folder.
            Environment.SetEnvironmentVariable("HOME", Path.Combine(DataDir, "files"));
            ResourceTable.AppAssembly = appAssembly;
            AppManifest.AppAssembly = appAssembly;
            if (preferences != null && preferences.Count > 0)
                SharedPreferencesFile.Seed(preferencesName ?? PackageName, preferences);
            MainThread.Start();
            MainThread.Invoke(() =>
            {
                Type type = AppManifest.Components<ApplicationAttribute>().FirstOrDefault();
                Application application = type == null ? new Application()
                    : (Application)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                        new object[] { IntPtr.Zero, JniHandleOwnership.DoNotTransfer }, null);
                Application = application;
                application.AttachBaseContextInternal(new BaseContextImpl());
                application.OnCreate();
            });
            Type launcher = AppManifest.Components<ActivityAttribute>().FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>().MainLauncher);
            if (launcher != null)
            {
                var intent = new Intent(Intent.ActionMain).SetClass(Application, launcher).AddCategory(Intent.CategoryLauncher).AddFlags(ActivityFlags.NewTask);
                ActivityManager.Start(Application, intent, -1, null);
            }
            Idle();
            return Application;
        }

        /// <summary>Waits until the main thread is idle, then throws if the app crashed meanwhile.</summary>
        public static void Idle(int horizonMs = 300)
        {
            MainThread.WaitIdle(horizonMs);
            List<Exception> crashes = MainThread.TakeCrashes();
            if (crashes.Count > 0)
                throw new AppCrashException(crashes[0]);
        }

        /// <summary>Runs the action on the main thread, then waits until idle.</summary>
        public static void Run(Action action)
        {
            MainThread.Invoke(action);
            Idle();
        }

        /// <summary>A manifest string: "@string/x" resolved, a literal as is.</summary>
        internal static string ResolveText(string value)
        {
            int id = ResourceTable.ParseReference(value);
            return id != 0 ? Android.Content.Res.Resources.Shared.GetString(id) : value;
        }
    }

    /// <summary>The manifest: the components declared by attributes in the app assembly, and AndroidManifest.xml.</summary>
    internal static class AppManifest
    {
        internal static Assembly AppAssembly;
        static System.Xml.Linq.XDocument _document;

        static IEnumerable<Type> AppTypes
        {
            get
            {
                if (AppAssembly == null)
                    return Enumerable.Empty<Type>();
                try
                {
                    return AppAssembly.GetTypes();
                }
                catch (ReflectionTypeLoadException exception)
                {
                    return exception.Types.Where(t => t != null);
                }
            }
        }

        internal static IEnumerable<Type> Components<TAttribute>() where TAttribute : Attribute
            => AppTypes.Where(t => !t.IsAbstract && t.GetCustomAttribute<TAttribute>() != null);

        internal static IEnumerable<string> Filters(Type type)
            => type.GetCustomAttributes<IntentFilterAttribute>().SelectMany(f => f.Actions ?? new string[0]);

        static System.Xml.Linq.XDocument Document
        {
            get
            {
                if (_document == null)
                {
                    string file = Path.Combine(System.AppContext.BaseDirectory, "AndroidManifest.xml");
                    _document = File.Exists(file) ? System.Xml.Linq.XDocument.Load(file) : new System.Xml.Linq.XDocument(new System.Xml.Linq.XElement("manifest"));
                }
                return _document;
            }
        }

        internal static string PackageName => (string)Document.Root.Attribute("package") ?? AppAssembly?.GetName().Name?.ToLowerInvariant() ?? "app";

        internal static string VersionName => (string)Document.Root.Attribute(ResourceTable.AndroidNs + "versionName") ?? "1.0";

        internal static int VersionCode => int.TryParse((string)Document.Root.Attribute(ResourceTable.AndroidNs + "versionCode"), out int code) ? code : 1;
    }

    /// <summary>The app's base context (ContextImpl): what every activity, service and the application wrap.</summary>
    internal sealed class BaseContextImpl : Context
    {
    }

    internal static class Focus
    {
        internal static Android.Views.View Current;
    }
}
