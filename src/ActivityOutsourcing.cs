/*
 * Routes an options-menu selection from any activity to the matching screen. Each known item id
 * builds an explicit Intent aimed at an activity class and starts it from the calling activity,
 * while the toolbar Home id acts as a back press. The caller passes its own activity plus a
 * context, and the context is used only to resolve the target class.
 */
using Android.App;
using Android.Content;
using Android.Views;
using MiniReader.Services;
using SPORTident;

namespace MiniReader
{
    internal static class ActivityOutsourcing
    {
        ////// OptionsItem //////

        public static void OnOptionsItemSelected(IMenuItem item, Activity activity, Context context)
        {
            // Ids not listed here leave the switch without any action. The method returns nothing
            // to tell the caller whether an item was handled.
            switch (item.ItemId)
            {
                case Resource.Id.optionSettings:
                    Intent intentSettings = new Intent();
                    intentSettings.SetClass(context, typeof(Activities.ASettings));
                    activity.StartActivity(intentSettings);
                    break;
                case Resource.Id.optionAbout:
                    Intent intentAbout = new Intent();
                    intentAbout.SetClass(context, typeof(Activities.AAbout));
                    activity.StartActivity(intentAbout);
                    break;
                // Android.Resource.Id.Home is the platform id of the action bar's up button, not
                // an app resource.
                case Android.Resource.Id.Home:
                    activity.OnBackPressed();
                    break;
                case Resource.Id.optionChangeEventData:
                    Intent intentChangeEventData = new Intent();
                    intentChangeEventData.SetClass(context, typeof(Activities.AEventSetup));
                    activity.StartActivity(intentChangeEventData);
                    break;
                case Resource.Id.optionUserAccount:
                    Intent intentUserAccount = new Intent();
                    intentUserAccount.SetClass(context, typeof(Activities.AUserAccount));
                    activity.StartActivity(intentUserAccount);
                    break;
                case Resource.Id.optionShowMap:
                    Intent intentShowMap = new Intent();
                    intentShowMap.SetClass(context, typeof(Activities.Event.AMap));
                    activity.StartActivity(intentShowMap);
                    break;
            }
        }
    }
}
