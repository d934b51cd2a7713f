/*
 * Lets the user assign a card readout to an entry of the current event that has no result yet, or
 * switch to registering a new competitor instead. OnCreate loads the entries without result data
 * into a filterable list adapter and reads the card record's Guid from the intent. It shows that
 * card's SIID as the heading. Tapping an entry returns both Guids as byte-array extras with
 * Result.Ok. The manual-entry row opens AEditCompetitor with the card record's Guid and closes
 * this screen.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.Widget;
using Android.Widget;
using MiniReader.Adapters;
using System;
using System.Collections.Generic;
using System.Text;
using Toolbar = Android.Support.V7.Widget.Toolbar;
using MiniReader.Entities;
using MiniReader.Application;
using MiniReader.Entities.Event;
using System.Linq;
using SPORTident.Communication.Events;

using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Text;
using Android.Support.Design.Widget;
using FAB = Android.Support.Design.Widget.FloatingActionButton;

using Android.Media;
using Android.Support.V7.App;
using static Android.Media.RingtoneManager;
using Android.Views.Animations;
using Uri = Android.Net.Uri;
using Plugin.Permissions;
using Android.Content.Res;
using MiniReader.Activities.Event;
using Android.Runtime;
using Android.Graphics;

namespace MiniReader.Activities
{
	[Activity(
		Label = "@string/aac_title",
		ScreenOrientation = ScreenOrientation.Locked,
		LaunchMode = Android.Content.PM.LaunchMode.SingleTask)]
	public class AAssignCard : ActivityBaseClass
	{
		/// <summary>
		/// Log tag passed to Logger in this activity.
		/// </summary>
		public const string TAG = nameof(AAssignCard);

		EditText _et_search;
		ListView _lv_list;
		ListCompetitorDatabaseAdapter _listAdapter;
		LinearLayout _ll_enterCompetitorManually;
		/// <summary>
		/// Entries of the current event lacking result data; also the backing list handed to the
		/// adapter.
		/// </summary>
		List<IPersonalRecord> _entriesWithoutResults;
		/// <summary>
		/// Only decides whether the explore hint replaces the default hint text.
		/// </summary>
		bool _useCompetitorDatabase;

		/// <summary>
		/// Stays null when the intent carries no Guid or the database has no record for it.
		/// </summary>
		CardDataRecord _cardDataRecord;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			Logger.Debug(TAG, "OnCreate", "Begin");

			base.OnCreate(savedInstanceState);

			SetTheme(Resource.Style.AppTheme_Main_NoActionBar);
			SetContentView(Resource.Layout.activity_assign_card);

			Android.Support.V7.Widget.Toolbar toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
			SetSupportActionBar(toolbar);
			SupportActionBar.SetDisplayHomeAsUpEnabled(true);
			SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.ic_arrow_back_white_24dp);
			SetActivityTitle(Resource.String.aac_title);

			DisplayMetrics metrics = new DisplayMetrics();
			this.WindowManager.DefaultDisplay.GetRealMetrics(metrics);

			_et_search = FindViewById<EditText>(Resource.Id.et_search);
			// Unsubscribing first keeps the handler attached exactly once, even if this runs again
			// on the same view.
			_et_search.TextChanged -= _et_searchInDatabase_TextChanged;
			_et_search.TextChanged += _et_searchInDatabase_TextChanged;
			
			_et_search.Touch -= _editText_OnTouch;
			_et_search.Touch += _editText_OnTouch;
			_et_search.RequestFocus();

			_ll_enterCompetitorManually = FindViewById<LinearLayout>(Resource.Id.ll_enterCompetitorManually);
			_ll_enterCompetitorManually.Click -= _ll_enterCompetitorManually_click;
			_ll_enterCompetitorManually.Click += _ll_enterCompetitorManually_click;

			_lv_list = FindViewById<ListView>(Resource.Id.lv_list);
			_entriesWithoutResults = FillList();
			if(_entriesWithoutResults != null)
			{
				_listAdapter = new ListCompetitorDatabaseAdapter(LayoutInflater, _entriesWithoutResults);
				_listAdapter.CompetitorClick -= _listItemClick_ItemClick;
				_listAdapter.CompetitorClick += _listItemClick_ItemClick;
				_lv_list.Adapter = _listAdapter;
			}

			// The Guid travels as its 16-byte array; a missing extra becomes Guid.Empty, which
			// skips the database lookup.
			byte[] bytesFromIntent = Intent.GetByteArrayExtra("CardDataRecordId");
			Guid CardDataRecordId = bytesFromIntent != null ? new Guid(bytesFromIntent) : Guid.Empty;
			if (CardDataRecordId != Guid.Empty)
			{
				_cardDataRecord = MiniReader.Application.Event.EventDatabase.GetCardDataRecord(CardDataRecordId);
			}
			if(_cardDataRecord != null)
			{
				TextView tv_head = FindViewById<TextView>(Resource.Id.tv_cardSiid);
				tv_head.Text = string.Format(Resources.GetString(Resource.String.card_siid), _cardDataRecord.RawCardData.SportidentCard.Siid);
			}
			_useCompetitorDatabase = UseCompetitorDatabase();

			if(_useCompetitorDatabase)
			{
				TextView explore = FindViewById<TextView>(Resource.Id.tv_hint);
				explore.Text = Resources.GetString(Resource.String.aac_explore_hint);
			}
		}
		
		
		/// <summary>
		/// Filters every entry record of the current event to those whose ResultData reports no
		/// result. OfType then drops any record that doesn't implement IPersonalRecord.
		/// </summary>
		List<IPersonalRecord> FillList()
		{
			return MiniReader.Application.Event.EventDatabase.GetAllEntryRecords(MiniReader.Application.Event.EventManager.EventId).Where(x => !x.ResultData.HasResultData).OfType<IPersonalRecord>().ToList();
		}

		/// <summary>
		/// Both must hold: the signed-in user may use competitor databases, and the event settings
		/// name a non-empty database Guid.
		/// </summary>
		private bool UseCompetitorDatabase()
		{
			return SportidentCenter.CurrentUser.MayUseCompetitorDatabases && MiniReader.Application.Event.EventManager.EventRecord.EventSettings.CompetitorDatabaseId != Guid.Empty;
		}

		/// <summary>
		/// Index 2 of the compound drawables is the right-hand icon. A touch whose x falls inside
		/// it clears the text. Example: width 500, right padding 20, icon width 48 gives x &gt;=
		/// 432. Any other touch opens the soft keyboard when the finger lifts.
		/// </summary>
		private void _editText_OnTouch(object sender, View.TouchEventArgs e)
		{
			var rightIcon = _et_search.GetCompoundDrawables()[2];
			if (rightIcon != null && e.Event.GetX() >= (_et_search.Width - _et_search.PaddingRight - rightIcon.Bounds.Width()))
			{
				// Clearing raises TextChanged with empty text, which resets the list search.
				_et_search.Text = "";
			}
			else if (e.Event.Action == MotionEventActions.Up)
			{
				InputMethodManager imm = (InputMethodManager)GetSystemService(Context.InputMethodService);
				imm.ShowSoftInput(_et_search, ShowFlags.Forced);
			}
		}

		/// <summary>
		/// Empty text resets the adapter's search instead of running the filter with an empty
		/// string.
		/// </summary>
		private void _et_searchInDatabase_TextChanged(object sender, TextChangedEventArgs e)
		{
			string text = e.Text.ToString();
			if (string.IsNullOrEmpty(text))
			{
				_listAdapter.ResetSearch();
				return;
			}
			_listAdapter.Filter.InvokeFilter(e.Text.ToString());
		}



		/// <summary>
		/// The adapter's CompetitorClick supplies the Guid of the tapped entry.
		/// </summary>
		private void _listItemClick_ItemClick(object sender, Guid id)
		{
			CloseActivityWithSelectedEntry(id, _cardDataRecord.Id);
		}

		/// <summary>
		/// The caller reads both Guids back from byte-array extras named EntryRecordId and
		/// CardDataRecordId.
		/// </summary>
		private void CloseActivityWithSelectedEntry(Guid entryRecord, Guid cardDataRecord)
		{
			Intent intent = new Intent();
			intent.PutExtra("EntryRecordId", entryRecord.ToByteArray());
			intent.PutExtra("CardDataRecordId", cardDataRecord.ToByteArray());
			intent.SetFlags(Android.Content.ActivityFlags.SingleTop);
			SetResult(Result.Ok, intent);

			// Hides the keyboard before finishing, so it doesn't stay open over the calling
			// screen.
			if (CurrentFocus != null)
			{
				InputMethodManager imm = (InputMethodManager)GetSystemService(Context.InputMethodService);
				imm.HideSoftInputFromWindow(CurrentFocus.WindowToken, HideSoftInputFlags.NotAlways);
			}

			Finish();
		}

		private void _ll_enterCompetitorManually_click(object sender, EventArgs e)
		{
			// This screen finishes right away, so it doesn't remain beneath the competitor editor.
			OpenActivityToRegisterNewCompetitor(_cardDataRecord);
			Finish();
		}

		private void OpenActivityToRegisterNewCompetitor(CardDataRecord rawCardData)
		{
			Intent intent = new Intent();
			intent.SetClass(this, typeof(AEditCompetitor));
			// The card record Guid is sent under the RawCardDataId key, not CardDataRecordId.
			intent.PutExtra("RawCardDataId", rawCardData.Id.ToByteArray());
			intent.SetFlags(Android.Content.ActivityFlags.SingleTop);
			StartActivityForResult(intent, FragmentReadout.SELECT_CARD_REQUEST);
		}


		protected override void OnRestart()
		{
			base.OnRestart();
		}


		public override bool OnCreateOptionsMenu(IMenu menu)
		{
			return base.OnCreateOptionsMenu(menu);
		}

		/// <summary>
		/// Every menu item, including the toolbar's up arrow, reports Canceled and goes back
		/// without an assignment.
		/// </summary>
		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			SetResult(Result.Canceled);
			OnBackPressed();

			return base.OnOptionsItemSelected(item);
		}
	}
}
