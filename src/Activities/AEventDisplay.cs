/*
 * Hosts the main event screen as three swipeable tabs: registration at index 0, readout at index 1
 * and results at index 2. It opens on the readout tab. The activity closes itself when no event is
 * loaded. It can open AEventSetup on top when the intent asks for it. It forwards pause to each
 * fragment and requires a double back press to leave. It also offers fragments a check for whether
 * a card number may be used for another entry.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V4.View;
using Android.Support.V7.App;
using Android.Views;
using MiniReader.Adapters;
using MiniReader.Application;
using MiniReader.Application.Event;
using MiniReader.Entities.Event;
using MiniReader.Helpers;
using System;
using System.Collections.Generic;

namespace MiniReader.Activities
{
    [Activity(Label = "@string/aed_title", 
        ScreenOrientation = ScreenOrientation.Locked, LaunchMode = LaunchMode.SingleTask)]
    public class AEventDisplay : ActivityBaseClassWithService
    {
        public const string TAG = "AEventDisplay";

        /// <summary>
        /// Time of the last back press that showed the exit toast. MinValue makes the first press
        /// always count as a first tap.
        /// </summary>
        private DateTime _exitSessionLastTapped = DateTime.MinValue;

        private ViewPager _viewpager;
        private FragmentRegistration _fragmentRegistration;
        private FragmentReadout _fragmentReadout;
        private FragmentResults _fragmentResults;

        /// <summary>
        /// Identifies the exit-hint toast so it can be cancelled when the second tap closes the
        /// activity.
        /// </summary>
        private Guid _exitSessionToastGuid;


        protected override void OnCreate(Bundle savedInstanceState)
        {
            Logger.Debug(TAG, "OnCreate", "Begin");
            // Lifecycle subscription is configured before base.OnCreate runs.
            SetupLifecycleActions(SubscribeType.OnStartOnStop, null, null, false);
            base.OnCreate(savedInstanceState);

            if (EventManager.EventRecord == null)
            {
                Logger.Warn(TAG, "OnCreate", "EventManager.EventRecord is null");
                this.Finish();
                return;
            }
            
            SetupActivityBasics();
            SetActivityTitle(EventManager.EventRecord.Name);

            // decide on what activity to start with
            if (this.Intent == null)
            {
                Logger.Warn(TAG, "OnCreate", "Intent is null");
                return;
            }
            // Setup is launched over this activity, which stays below it in the back stack.
            bool startWithEventSetup = this.Intent.GetBooleanExtra("StartWithEventSetup", false);
            if (startWithEventSetup)
            {
                Intent intent = new Intent();
                intent.SetClass(BaseContext, typeof(AEventSetup));
                intent.SetFlags(ActivityFlags.SingleTop);
                StartActivity(intent);
            }
        }

        protected override void OnResume()
        {
            Logger.Info(TAG, "OnResume", "Begin", new Dictionary<string, string>() { { "ScreenOrientation", AndroidHelper.GetScreenOrientation(this).ToString() } });
            base.OnResume();
        }

        protected override void OnPause()
        {
            // Each fragment is notified only if it was created; the references are set in
            // SetupViewPager.
            if (_fragmentRegistration != null)
            {
                _fragmentRegistration.ActivityOnPause();
            }
            if (_fragmentReadout != null)
            {
                _fragmentReadout.ActivityOnPause();
            }
            if (_fragmentResults != null)
            {
                _fragmentResults.ActivityOnPause();
            }

            base.OnPause();
        }

        private void SetupActivityBasics()
        {
            SetContentView(Resource.Layout.tabactivity);

            var toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetDisplayShowHomeEnabled(true);

            _viewpager = FindViewById<ViewPager>(Resource.Id.pager);
            SetupViewPager(_viewpager);

            var tabLayout = FindViewById<Android.Support.Design.Widget.TabLayout>(Resource.Id.tabs);
            tabLayout.SetupWithViewPager(_viewpager);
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
            // The OCAD import item appears when the feature setting is on or a map is already
            // available to display.
            menuItem.SetVisible(AppManager.Settings.EnableFeatureOcadImport || MiniReader.Application.Center.OcadFileManager.IsMapAvailableForDisplay());
            return base.OnPrepareOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            ActivityOutsourcing.OnOptionsItemSelected(item, this, this.BaseContext);
            return base.OnOptionsItemSelected(item);
        }
        
        public override void OnBackPressed()
        {
            // if we are on the Results tab (2), check if the additional info fragment is opened, then close it (and do nothing else)
            if (_viewpager.CurrentItem == 2 && _fragmentResults != null && _fragmentResults.CloseFabMenu())
            {
                return;
            }
            // A second press within EXIT_SESSION_TAP_INTERVAL of the first closes the activity.
            // Otherwise the press is recorded and a hint toast is shown, so a late second press
            // restarts the timing.
            if (_exitSessionLastTapped + AppManager.EXIT_SESSION_TAP_INTERVAL > DateTime.Now)
            {
                AppManager.CancelToast(_exitSessionToastGuid);
                // close activity/exit app
                base.OnBackPressed();
                
            }
            else
            {
                _exitSessionLastTapped = DateTime.Now;
                _exitSessionToastGuid = AppManager.ShowCancellableToastShort(this.Resources.GetString(Resource.String.aed_overall_exitMessage));
            }
        }

        /// <summary>
        /// Every touch on the results tab passes its raw screen coordinates to the fragment, which
        /// can close its floating menu, before normal dispatch continues.
        /// </summary>
        public override bool DispatchTouchEvent(MotionEvent ev)
        {
            if (_viewpager.CurrentItem == 2 && _fragmentResults != null)
            {
                _fragmentResults.CloseFabMenu((int)ev.RawX, (int)ev.RawY);
            }
            return base.DispatchTouchEvent(ev);
        }

        private void SetupViewPager(ViewPager viewPager)
        {
            // Tab order here fixes the indexes that OnBackPressed and DispatchTouchEvent compare
            // against.
            FragmentStandardAdapter adapter = new FragmentStandardAdapter(this.SupportFragmentManager);
            _fragmentRegistration = new FragmentRegistration();
            adapter.AddFragment(_fragmentRegistration, this.Resources.GetString(Resource.String.aed_overall_tab_title_runners));
            _fragmentReadout = new FragmentReadout();
            adapter.AddFragment(_fragmentReadout, this.Resources.GetString(Resource.String.aed_overall_tab_title_readout));
            _fragmentResults = new FragmentResults();
            adapter.AddFragment(_fragmentResults, this.Resources.GetString(Resource.String.aed_overall_tab_title_results));
            viewPager.Adapter = adapter;
            viewPager.Adapter.NotifyDataSetChanged();
            viewPager.CurrentItem = 1;
        }

        /// <summary>
        /// Returns false and shows an error if the card cannot be assigned to another entry. When
        /// reuse is disabled, any existing entry with this card blocks it. When reuse is allowed,
        /// an entry that still has no result data also blocks it, with a shorter message. An
        /// unknown card returns true.
        /// </summary>
        public bool CheckIfCardMayBeReusedAndShowErrorMessageIfNot(string cardNumber)
        {
            List<EntryRecord> entryRecordsWithThisCardNumber = EventDatabase.GetEntryRecordsByCardNumber(EventManager.EventId, cardNumber);
            if (!EventManager.EventRecord.EventSettings.AllowCardReuse && entryRecordsWithThisCardNumber.Count > 0)
            {
                ShowInfoDialog(
                    this.Resources.GetString(Resource.String.aed_cardNumberAlreadyUsedError) + " " +
                    this.Resources.GetString(Resource.String.aed_cardNumberAlreadyUsedError_super));
                return false;
            }

            foreach (EntryRecord entryRecord in entryRecordsWithThisCardNumber)
            {
                if (!entryRecord.ResultData.HasResultData)
                {
                    ShowInfoDialog(
                        this.Resources.GetString(Resource.String.aed_cardNumberAlreadyUsedError));
                    return false;
                }
            }

            return true;
        }
    }
}
