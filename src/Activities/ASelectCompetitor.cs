/*
 * Lets the user pick a competitor for the current event from its competitor database, with a
 * search box that filters the list. When a list entry is clicked, CloseSelectCompetitorActivity
 * returns Result.Ok with the competitor's Guid as a byte array. Choosing manual entry, the toolbar
 * or any menu item returns Result.Canceled instead. An optional incoming card number pre-fills the
 * search when a matching record exists, and that runs the filter through the text-changed handler.
 */
using Android.App;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Text;
using Android.Views.InputMethods;
using System;
using System.Collections.Generic;
using MiniReader.Adapters;
using System.Linq;
using MiniReader.Application;
using MiniReader.Application.Event;
using MiniReader.Entities;
using Toolbar = Android.Support.V7.Widget.Toolbar;

namespace MiniReader.Activities
{
    [Activity(Label = "@string/aecp_registerCompetitorTitle", ScreenOrientation = Android.Content.PM.ScreenOrientation.Locked, LaunchMode = Android.Content.PM.LaunchMode.SingleTask)]
    public class ASelectCompetitor : ActivityBaseClass
    {
        public const string TAG = nameof(ASelectCompetitor);

        EditText _et_searchInDatabase;
        ListView _lv_db;
        ListCompetitorDatabaseAdapter _listAdapter;
        List<IPersonalRecord> _competitorRecords;
        LinearLayout _ll_enterCompetitorManually;

        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            Logger.Debug(TAG, "OnCreate", "Begin");
            base.OnCreate(savedInstanceState);
            SetTheme(Resource.Style.AppTheme);
            SetContentView(Resource.Layout.activity_aselectcompetitor);


            //SupportActionBar
            var toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.ic_arrow_back);
            SetActivityTitle(Resource.String.aecp_registerCompetitorTitle);

            //DebugWindowInfos
            DisplayMetrics displayMetrics = new DisplayMetrics();
            WindowManager.DefaultDisplay.GetRealMetrics(displayMetrics);

            // This is null when the caller passed no card number, and then no pre-fill happens.
            string cardNumber = Intent.GetStringExtra("EntryRecord.CardNumber");

            _et_searchInDatabase = FindViewById<EditText>(Resource.Id.et_searchInDatabase);
            // Removing each handler before adding it keeps at most one subscription per event.
            _et_searchInDatabase.TextChanged -= _et_searchInDatabase_TextChanged;
            _et_searchInDatabase.TextChanged += _et_searchInDatabase_TextChanged;
            _et_searchInDatabase.Touch -= _editText_OnTouch;
            _et_searchInDatabase.Touch += _editText_OnTouch;
            _et_searchInDatabase.RequestFocus();

            _ll_enterCompetitorManually = FindViewById<LinearLayout>(Resource.Id.ll_enterCompetitorManually);
            _ll_enterCompetitorManually.Click -= _ll_enterCompetitorManually_EnterCompetitorManually;
            _ll_enterCompetitorManually.Click += _ll_enterCompetitorManually_EnterCompetitorManually;

            _lv_db = FindViewById<ListView>(Resource.Id.lv_db);

            Guid id = EventManager.EventRecord.EventSettings.CompetitorDatabaseId;
            // The database is chosen by the event settings' CompetitorDatabaseId, and OfType keeps
            // only records that implement IPersonalRecord.
            _competitorRecords = StaticDatabase.GetCompetitorRecords(id).OfType<IPersonalRecord>().ToList();

            _listAdapter = new ListCompetitorDatabaseAdapter(LayoutInflater, _competitorRecords);
            _listAdapter.CompetitorClick -= _listItemClick_ItemClick;
            _listAdapter.CompetitorClick += _listItemClick_ItemClick;
            _lv_db.Adapter = _listAdapter;

            if (cardNumber != null)
            {
                IPersonalRecord existingRecord = _competitorRecords.Find(x => x.CardNumber == cardNumber);
                if (existingRecord != null)
                {
                    // Setting Text raises TextChanged, so the list opens already filtered to this
                    // card number; it is set only when Find returns a record.
                    _et_searchInDatabase.Text = cardNumber;
                }
            }
        }

        private void _ll_enterCompetitorManually_EnterCompetitorManually(object sender, EventArgs e)
        {
            // Manual entry is reported as Canceled, which the caller sees the same way as a back
            // press.
            SetResult(Android.App.Result.Canceled);
            OnBackPressed();
        }

        private void _editText_OnTouch(object sender, View.TouchEventArgs e)
        {
            // Index 2 of the compound drawables is the right-hand icon. A touch at or right of
            // Width - PaddingRight - icon width clears the field; for example, width 600, padding
            // 16 and icon 48 give x >= 536.
            var rightIcon = _et_searchInDatabase.GetCompoundDrawables()[2];
            if (rightIcon != null && e.Event.GetX() >= (_et_searchInDatabase.Width - _et_searchInDatabase.PaddingRight - rightIcon.Bounds.Width()))
            {
                _et_searchInDatabase.Text = "";
                return;
            }
            // Any other touch forces the soft keyboard open when the finger lifts.
            if (e.Event.Action == MotionEventActions.Up)
            {
                InputMethodManager imm = GetSystemService(Android.Content.Context.InputMethodService) as InputMethodManager;
                imm.ShowSoftInput(_et_searchInDatabase, ShowFlags.Forced);
            }
        }

#region Controller-Events

        private void _listItemClick_ItemClick(object sender, Guid id)
        {
            // Closing is posted to the UI thread, whatever thread raised CompetitorClick.
            RunOnUiThread(() =>
            {
                CloseSelectCompetitorActivity(id);
            });
        }

        #endregion

        #region View-Events

        private void _et_searchInDatabase_TextChanged(object sender, TextChangedEventArgs e)
        {
            string text = e.Text.ToString();
            // Empty text restores the full list through ResetSearch instead of running the filter
            // with an empty string.
            if (string.IsNullOrEmpty(text))
            {
                _listAdapter.ResetSearch();
            }
            else
            {
                _listAdapter.Filter.InvokeFilter(e.Text.ToString());
            }
        }
#endregion

        protected override void OnRestart()
        {
            base.OnRestart();
        }

        #region Menu

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Every menu item, including the home-as-up arrow, cancels and leaves the screen.
            SetResult(Android.App.Result.Canceled);
            OnBackPressed();
            return base.OnOptionsItemSelected(item);
        }

        #endregion

        #region Functions

        private void CloseSelectCompetitorActivity(Guid id)
        {
            Intent data = new Intent();
            // The Guid is sent as a byte array under "CompetitorRecord.Id", so the receiver has to
            // read the extra as bytes and deserialize it.
            byte[] idByteArray = Entities.Record.SerializeObjectToByteArray(id);
            data.PutExtra("CompetitorRecord.Id", idByteArray);
            data.SetFlags(ActivityFlags.SingleTop);
            SetResult(Android.App.Result.Ok, data);
            // The keyboard is hidden only when some view has focus, because the window token comes
            // from CurrentFocus.
            if (CurrentFocus != null)
            {
                InputMethodManager inputMethodManager = (InputMethodManager)GetSystemService(InputMethodService);
                inputMethodManager.HideSoftInputFromWindow(CurrentFocus.WindowToken, HideSoftInputFlags.NotAlways);
            }
            Finish();
        }
#endregion
    }
}
