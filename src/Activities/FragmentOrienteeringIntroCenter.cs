/*
 * Fills the account-service page of the app intro: Layout gives FragmentBaseClass its layout
 * resource, and OnCreateViewParent wires two links in the inflated view, while the remaining
 * lifecycle hooks do nothing.
 */
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;
using MiniReader.Application;
using MiniReader.Activities;
using Java.Lang;
using MiniReader.Helpers;

namespace MiniReader.Activities
{
    public class FragmentOrienteeringIntroCenter : FragmentBaseClass<AAppIntro>
    {
        protected override int Layout
        {
            get { return Resource.Layout.fragment_app_intro_center; }
        }

        protected override void OnCreateViewParent(View fragment)
        {
            TextView tvCreateAccountLink = fragment.FindViewById<TextView>(Resource.Id.faic_tvCreateAccountLink);
            tvCreateAccountLink.Paint.UnderlineText = true;
            tvCreateAccountLink.Clickable = true;
            // Parent is the hosting AAppIntro, used to open the account-creation flow.
            tvCreateAccountLink.Click += (object sender, System.EventArgs e) => ASportidentCenter.ShowCreateAccount(this.Parent);

            TextView tvAppInfoLink = fragment.FindViewById<TextView>(Resource.Id.faic_tvOrienteeringAppLink);
            // The helper builds formatted link text from a target and a label from resources.
            tvAppInfoLink.TextFormatted = AndroidHelper.GetFormattedTextLink("https://www.vendor.example/orienteering-app.html#center", this.Resources.GetString(Resource.String.faic_orienteeringApp));
            // Without LinkMovementMethod the link spans would show but not respond to taps.
            tvAppInfoLink.MovementMethod = Android.Text.Method.LinkMovementMethod.Instance;
        }

        /// <summary>
        /// The hooks below have empty bodies; this page keeps no state across the lifecycle.
        /// </summary>
        protected override void OnCreateParent(Bundle savedInstanceStat)
        {
        }

        protected override void OnDestroyParent()
        {
        }

        protected override void OnPauseParent()
        {
        }

        protected override void OnResumeParent()
        {
        }

        protected override void OnStopParent()
        {
        }
    }
}
