/*
 * Runs a swipeable intro of pages with Skip, Next and Done controls. ShowIntroFragments finds the
 * views, wires the buttons, fills the pager from the app variant and links the tab dots; OnCreate
 * must inflate _viewIntro before it runs, because every lookup goes through that view. Skip and
 * Done both just finish the activity. When the page changes, _viewPager_PageSelected swaps the
 * Next and Done containers, so Done appears only on the last page.
 */
using System;
using System.Text;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

using MiniReader.Adapters;

using Android.Support.V4.View;
using Android.Support.V7.Widget;
using Android.Support.Design.Widget;

using MiniReader.Application;

namespace MiniReader.Activities
{
    [Activity(Label = "Orienteering", ScreenOrientation = Android.Content.PM.ScreenOrientation.Locked, LaunchMode = Android.Content.PM.LaunchMode.SingleTask)]
    public class AAppIntro : ActivityBaseClass
    {
        public const string TAG = nameof(AAppIntro);

        /// <summary>
        /// The buttons and their containers are kept as fields because the click and page handlers
        /// use them after setup.
        /// </summary>
        Button _btn_skipIntro;
        Button _btn_next;
        Button _btn_done;

        RelativeLayout _rl_next;
        RelativeLayout _rl_done;

        View _viewIntro;
        ViewPager _viewPager;
        FragmentOrienteeringIntroOverview _fragmentIntroInfo;
        FragmentOrienteeringIntroCenter _fragmentIntroCenter;
        FragmentOrienteeringIntroFeatures _fragmentIntroSetup;

        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            Logger.Debug(TAG, "OnCreate", "Begin");
            SetTheme(Resource.Style.AppTheme);
            base.OnCreate(savedInstanceState);

            _viewIntro = LayoutInflater.Inflate(Resource.Layout.activity_aappintro, null);
            SetContentView(_viewIntro);
            ShowIntroFragments();
        }

        protected override void OnResume()
        {
            base.OnResume();
        }

        public void ShowIntroFragments()
        {
            _viewPager = _viewIntro.FindViewById<ViewPager>(Resource.Id.viewPager);
            FragmentStandardAdapter adapter = new FragmentStandardAdapter(SupportFragmentManager);

            _btn_skipIntro = _viewIntro.FindViewById<Button>(Resource.Id.btn_skipIntro);
            // The skip label is padded with two spaces on each side of the localized string.
            _btn_skipIntro.Text = "  " + Resources.GetString(Resource.String.aai_skip) + "  ";
            _btn_skipIntro.Click += (s, e) => { Finish(); };

            _btn_done = _viewIntro.FindViewById<Button>(Resource.Id.btn_done);
            _btn_done.Click += (s, e) => { Finish(); };

            _btn_next = _viewIntro.FindViewById<Button>(Resource.Id.btn_next);
            // Next moves one page forward with a smooth scroll; on the last page Next is hidden,
            // so it is not pressed there.
            _btn_next.Click += (s, e) => { _viewPager.SetCurrentItem(_viewPager.CurrentItem + 1, true); };

            _rl_next = _viewIntro.FindViewById<RelativeLayout>(Resource.Id.rl_next);
            _rl_done = _viewIntro.FindViewById<RelativeLayout>(Resource.Id.rl_done);

            // Pages are only added for the Orienteering variant, in the order overview, features,
            // center; any other variant leaves the adapter empty.
            if (AppManager.AppVariant == AppVariant.Orienteering)
            {
                _fragmentIntroInfo = new FragmentOrienteeringIntroOverview();
                adapter.AddFragment(_fragmentIntroInfo, string.Empty);

                _fragmentIntroSetup = new FragmentOrienteeringIntroFeatures();
                adapter.AddFragment(_fragmentIntroSetup, string.Empty);

                _fragmentIntroCenter = new FragmentOrienteeringIntroCenter();
                adapter.AddFragment(_fragmentIntroCenter, string.Empty);
            }
            _viewPager.Adapter = adapter;
            _viewPager.Adapter.NotifyDataSetChanged();
            _viewPager.CurrentItem = 0;

            TabLayout tabLayout = _viewIntro.FindViewById<TabLayout>(Resource.Id.tabLayout);
            tabLayout.SetupWithViewPager(_viewPager);

            // The handler is attached after CurrentItem is set to 0, so the first page's button
            // state comes from the layout, not from this handler.
            _viewPager.PageSelected += _viewPager_PageSelected;
        }

        private void _viewPager_PageSelected(object sender, ViewPager.PageSelectedEventArgs e)
        {
            // With three pages, Count - 1 is 2, so position 2 shows Done and positions 0 and 1
            // show Next.
            if (e.Position == _viewPager.Adapter.Count - 1)
            {
                _rl_next.Visibility = ViewStates.Gone;
                _rl_done.Visibility = ViewStates.Visible;
            }
            else
            {
                _rl_next.Visibility = ViewStates.Visible;
                _rl_done.Visibility = ViewStates.Gone;
            }
        }
    }
}
