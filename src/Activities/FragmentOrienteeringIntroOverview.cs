using Android.Support.V4.App;
using Android.Views;

namespace MiniReader.Activities
{
    /// <summary>
    /// Intro overview page that only inflates its layout; every hook is left empty because the base
    /// class requires an override.
    /// </summary>
    public class FragmentOrienteeringIntroOverview : FragmentBaseClass<AAppIntro>
    {
        /// <summary>
        /// A non-zero layout id makes the base class inflate this layout instead of falling back to
        /// the default view.
        /// </summary>
        override protected int Layout { get; } = Resource.Layout.f_oechekpunshcapp_the_all_in_oneapp_intro_overview;
        protected override void OnCreateViewParent(View fragment)
        {
            //nothing for now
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
