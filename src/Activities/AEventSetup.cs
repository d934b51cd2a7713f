/*
 * Shows the event configuration screen as three tabs: event, courses and service. It shares the
 * options menu, OCAD visibility rule and item handling with the main event screen through
 * ActivityOutsourcing.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V4.View;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using MiniReader.Adapters;
using MiniReader.Application;
using System;

namespace MiniReader.Activities
{
    [Activity(Label = "@string/aes_title", 
        ScreenOrientation = ScreenOrientation.Locked, LaunchMode = LaunchMode.SingleTask)]
    public class AEventSetup : ActivityBaseClass
    {
        public const string TAG = "AEventSetup";

        protected override void OnCreate(Bundle savedInstanceState)
        {
            Logger.Debug(TAG, "OnCreate", "Begin");
            SetTheme(Resource.Style.AppThemeGreen_NoActionBar);
            // Null is passed instead of savedInstanceState, so the base class gets no saved state
            // to restore and the tabs are built fresh by SetupViewPager.
            base.OnCreate(null);

            SetContentView(Resource.Layout.tabactivity1);

            var toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetDisplayShowHomeEnabled(true);
            SetActivityTitle(Resource.String.aes_activityTitle);
            ViewPager viewPager = SetupViewPager();
            var tabLayout = FindViewById<Android.Support.Design.Widget.TabLayout>(Resource.Id.tabs);
            tabLayout.SetupWithViewPager(viewPager);
        }

        protected override void OnResume()
        {
            base.OnResume();
        }

        protected override void OnPause()
        {
            base.OnPause();
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.event_setup_menu, menu);
            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnPrepareOptionsMenu(IMenu menu)
        {
            // menu - enable ocad import (if available)
            var menuItem = menu.FindItem(Resource.Id.aes_action_enableOcadImport);
            // Same visibility rule as the main event screen: shown when the feature setting is on
            // or a map is available.
            menuItem.SetVisible(AppManager.Settings.EnableFeatureOcadImport || MiniReader.Application.Center.OcadFileManager.IsMapAvailableForDisplay());
            return base.OnPrepareOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            ActivityOutsourcing.OnOptionsItemSelected(item, this, this.BaseContext);
            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// The pager is filled before TabLayout binds to it in OnCreate, so the tabs get their
        /// titles from the adapter.
        /// </summary>
        private ViewPager SetupViewPager()
        {
            FragmentStandardAdapter adapter = new FragmentStandardAdapter(SupportFragmentManager);
            adapter.AddFragment(new FragmentEvent(), Resources.GetString(Resource.String.aes_tab_title_event));
            adapter.AddFragment(new FragmentCourses(), Resources.GetString(Resource.String.aes_tab_title_courses));
            adapter.AddFragment(new FragmentService(), Resources.GetString(Resource.String.aes_tab_title_service));

            ViewPager viewPager = FindViewById<ViewPager>(Resource.Id.tabspager);
            viewPager.Adapter = adapter;
            viewPager.Adapter.NotifyDataSetChanged();
            return viewPager;
        }
    }
}
