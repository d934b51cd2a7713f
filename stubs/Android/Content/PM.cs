// Stand-in for Android (Xamarin.Android's Android.Content.PM): package and activity info from the manifest.
using System;
using System.Reflection;
using Android.App;

namespace Android.Content.PM
{
    public class PackageManager : Java.Lang.Object
    {
        internal static readonly PackageManager Instance = new PackageManager();

        public PackageInfo GetPackageInfo(string packageName, int flags) => GetPackageInfo(packageName, (PackageInfoFlags)flags);

        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            // Only the app's own package is found; on Android any installed package name gives its
            // info, and only an unknown one throws.
            if (packageName != AndroidStub.Host.PackageName)
                throw new NameNotFoundException(packageName);
            return new PackageInfo { PackageName = packageName, VersionName = AndroidStub.AppManifest.VersionName, VersionCode = AndroidStub.AppManifest.VersionCode };
        }

        public ActivityInfo GetActivityInfo(ComponentName component, PackageInfoFlags flags)
        {
            var attribute = component.Type?.GetCustomAttribute<ActivityAttribute>();
            if (attribute == null)
                throw new NameNotFoundException(component.ClassName);
            return new ActivityInfo { Name = component.ClassName, LabelRes = AndroidStub.ResourceTable.ParseReference(attribute.Label), NonLocalizedLabel = attribute.Label };
        }

        public class NameNotFoundException : Java.Lang.Exception
        {
            public NameNotFoundException(string name) : base(name)
            {
            }
        }
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }
        public string VersionName { get; set; }
        public int VersionCode { get; set; }
    }

    public class ActivityInfo : Java.Lang.Object
    {
        public string Name { get; set; }
        public int LabelRes { get; set; }
        public string NonLocalizedLabel { get; set; }
    }

    [Flags]
    public enum PackageInfoFlags
    {
        Activities = 1,
        MetaData = 128,
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }
}
