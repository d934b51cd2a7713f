// Stand-in for Xamarin.Essentials' Android-only Platform class (the package's netstandard build has none): the two
// calls the app's activities make, with nothing to set up off Android.
namespace Xamarin.Essentials
{
    public static class Platform
    {
        public static void Init(Android.App.Activity activity, Android.OS.Bundle bundle)
        {
        }

        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
        }
    }
}
