/*
 * One page of the app intro hosted by AAppIntro. It supplies its layout to the base class and,
 * once the view is inflated, turns a TextView into a tappable link. The other lifecycle hooks are
 * empty.
 */
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;
using MiniReader.Helpers;

namespace MiniReader.Activities
{
    public class FragmentOrienteeringIntroFeatures : FragmentBaseClass<AAppIntro>
    {
        /// <summary>
        /// A non-zero layout makes the base OnCreateView inflate this view and then call
        /// OnCreateViewParent.
        /// </summary>
        override protected int Layout { get; } = Resource.Layout.f_oechekpunshcapp_the_all_in_oneapp_intro;
        protected override void OnCreateViewParent(View fragment)
        {
            TextView tv = fragment.FindViewById<TextView>(Resource.Id.tv_website_url);
            // The visible link text comes from the oro_intro_title string resource.
            tv.TextFormatted = AndroidHelper.GetFormattedTextLink("https://www.vendor.example/orienteering-app.html", Resources.GetString(Resource.String.oro_intro_title));
            // LinkMovementMethod makes taps on the link span open it; without it the text would
            // show but not respond.
            tv.MovementMethod = Android.Text.Method.LinkMovementMethod.Instance;
        }

        protected override void OnCreateParent(Android.OS.Bundle savedInstanceStat)
        {
            //nothing for now
        }
        protected override void OnDestroyParent()
        {
            //nothing for now
        }

        protected override void OnPauseParent()
        {
            //nothing for now
        }

        protected override void OnResumeParent()
        {
            //nothing for now
        }

        protected override void OnStopParent()
        {
            //nothing for now
        }
    }
}
