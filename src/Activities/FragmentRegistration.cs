/*
 * Shows the current event's entry records in an expandable list with a hideable sort and search
 * bar, add, edit and delete actions, and card-reader handling that turns an inserted card into a
 * new registration. OnCreateViewParent builds the views, fills the adapter from EventDatabase and
 * subscribes to its static change event, which keeps the list in step with inserts, updates and
 * removals. When the fragment becomes visible or resumes, OnSelected binds to the background
 * service; AfterBoundToService and NewConnectAttempt then pick either read-personal-data or
 * detect-only mode and attach the matching card handlers. OnUnselected detaches all of them and
 * sets the reader to no mode. The _selected and _isReadout flags decide whether a connect attempt
 * may still install a mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Content;
using MiniReader.Application.Event;
using Android.Support.Design.Widget;
using MiniReader.Services.Background;
using MiniReader.Application;
using MiniReader.Adapters;
using static MiniReader.Application.Event.EventDatabase;
using Android.Support.V7.App;
using SPORTident.Communication;
using MiniReader.Helpers;
using static MiniReader.Application.AppStyleManager;
using SPORTident;
using MiniReader.Entities.Event;
using Android.Text;

namespace MiniReader.Activities
{
	public class FragmentRegistration : FragmentBaseClass<AEventDisplay>
	{
		/// <summary>
		/// Passed as the tag to every Logger call in this class.
		/// </summary>
		readonly string TAG = "FragmentRegistration";
		ExpandableListView _listCompetitor;
		ExpandableRegistrationAdapter _listAdapter;
		FloatingActionButton _btnNewCompetitor;
		TextView _tvTitle;
		TextView _tvSubTitle;
		LinearLayout _llInfoBox;
		LinearLayout _llSortAndSearch;
		Spinner _spinnerSort;
		ArrayAdapter _sortAdapter;
		EditText _etSearchText;
		Button _btClearSearch;
		/// <summary>
		/// True from OnSelected until OnUnselected; NewConnectAttempt returns at once while it is
		/// false, so a late setup-state change or queued retry does not reconfigure the reader for
		/// a hidden fragment.
		/// </summary>
		bool _selected;
		/// <summary>
		/// Set once a reader mode and its handlers are installed, so repeated connect attempts
		/// return early instead of subscribing again; cleared by OnSelected and ChangeModeToNone.
		/// </summary>
		bool _isReadout;

		protected override int Layout { get; } = Resource.Layout.competitor_registration_layout;

		protected override void OnCreateViewParent(View fragment)
		{
			Logger.Debug(TAG, "OnCreateViewParent", "Begin");
			//button for add competitor
			_btnNewCompetitor = fragment.FindViewById<FloatingActionButton>(Resource.Id.btn_NewRegistration);
			_btnNewCompetitor.Visibility = ViewStates.Visible;
			_btnNewCompetitor.Click += NewCompetitor_Click;

			//text
			_tvTitle = fragment.FindViewById<TextView>(Resource.Id.wizard_title);
			_tvTitle.Text = GetString(Resource.String.Registration);
			_tvSubTitle = fragment.FindViewById<TextView>(Resource.Id.wizard_subtitle);
			_tvSubTitle.Text = GetString(Resource.String.registration_wizard_subtitle);

			//layout for get space
			_llInfoBox = fragment.FindViewById<LinearLayout>(Resource.Id.wizard_info_box);
			// The cast requires the info box to sit in a RelativeLayout; the LeftOf rule keeps the
			// title text from running underneath the floating button.
			var layoutParams = (RelativeLayout.LayoutParams)_llInfoBox.LayoutParameters;
			layoutParams.AddRule(LayoutRules.LeftOf, _btnNewCompetitor.Id);

			//layout to sort and search
			_llSortAndSearch = fragment.FindViewById<LinearLayout>(Resource.Id.layout_sortAndSearch);
			// The bar starts hidden; _listCompetitor_ScrollStateChanged shows it when the list is
			// scrolled to its top.
			_llSortAndSearch.Visibility = ViewStates.Gone;

			//list
			_listCompetitor = fragment.FindViewById<ExpandableListView>(Resource.Id.registration_listView);
			List<RegistrationListItem> items = new List<RegistrationListItem>();
			_listAdapter = new ExpandableRegistrationAdapter(Activity.LayoutInflater, items);
			// Each subscription below removes the handler before adding it, so running this method
			// again for the same objects never leaves a handler attached twice.
			_listCompetitor.ScrollStateChanged -= _listCompetitor_ScrollStateChanged;
			_listCompetitor.ScrollStateChanged += _listCompetitor_ScrollStateChanged;
			// Entry records are read here and handed to the adapter through TryToRunOnUiThread in
			// one AddAll call.
			LoadCompetitorsFromDatabase();
			_listCompetitor.SetAdapter(_listAdapter);
			_listAdapter.EditButtonClick -= _listAdapter_EditButtonClick;
			_listAdapter.EditButtonClick += _listAdapter_EditButtonClick;
			_listAdapter.DeleteButtonClick -= _listAdapter_DeleteButtonClick;
			_listAdapter.DeleteButtonClick += _listAdapter_DeleteButtonClick;
			// The event is static, so the handler keeps this fragment referenced until
			// OnDestroyParent removes it.
			EventDatabase.DatabaseEntryRecordChanged -= EventDatabase_DatabaseEntryRecordChanged;
			EventDatabase.DatabaseEntryRecordChanged += EventDatabase_DatabaseEntryRecordChanged;

			//Sort
			_spinnerSort = fragment.FindViewById<Spinner>(Resource.Id.spinner_Order);
			// The three options are added as display strings; SortCompetitors matches on these
			// strings, not on spinner positions.
			_sortAdapter = new ArrayAdapter(fragment.Context, Resource.Layout.support_simple_spinner_dropdown_item);
			_sortAdapter.SetDropDownViewResource(Resource.Layout.spinner_dropdown_item);
			_sortAdapter.Add(fragment.Context.Resources.GetString(Resource.String.StarttimeOption));
			_sortAdapter.Add(fragment.Context.Resources.GetString(Resource.String.FirstnameOption));
			_sortAdapter.Add(fragment.Context.Resources.GetString(Resource.String.LastnameOption));
			_spinnerSort.Adapter = _sortAdapter;
			_spinnerSort.ItemSelected -= _spinnerSort_ItemSelected;
			_spinnerSort.ItemSelected += _spinnerSort_ItemSelected;

			//Search
			_etSearchText = fragment.FindViewById<EditText>(Resource.Id.et_SearchText);
			_etSearchText.TextChanged -= _etSearchText_TextChanged;
			_etSearchText.TextChanged += _etSearchText_TextChanged;
			_btClearSearch = fragment.FindViewById<Button>(Resource.Id.btn_ClearSearch);
			_btClearSearch.Click -= _btClearSearch_Click;
			_btClearSearch.Click += _btClearSearch_Click;
		}

		void _etSearchText_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Every text change filters again; text cleared to empty restores the full list
			// through PerformSearch.
			PerformSearch(e.Text.ToString());
		}

		private void PerformSearch(string searchFor)
		{
			// Empty text resets the adapter rather than running its filter with an empty pattern.
			if (string.IsNullOrEmpty(searchFor))
			{
				_listAdapter.ResetSearch();
			}
			else
			{
				_listAdapter.Filter.InvokeFilter(searchFor);
			}
		}

		void _btClearSearch_Click(object sender, EventArgs e)
		{
			// Setting the text raises TextChanged, which calls PerformSearch with an empty string
			// and so resets the list before the bar is hidden.
			_etSearchText.Text = "";
			_llSortAndSearch.Visibility = ViewStates.Gone;
			HideKeyboard();
		}

		void _spinnerSort_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
		{
			// The selected position is turned back into its display string for comparison in
			// SortCompetitors.
			var whatToSortBy = _sortAdapter.GetItem(e.Position).ToString();
			SortCompetitors(whatToSortBy);
		}

		void SortCompetitors(string sortOption)
		{
			// Compared with the same resource strings that filled the spinner; a string that
			// matches none of them leaves the current order unchanged.
			var startTimeOption = Context.Resources.GetString(Resource.String.StarttimeOption);
			var firstNameOption = Context.Resources.GetString(Resource.String.FirstnameOption);
			var lastNameOption = Context.Resources.GetString(Resource.String.LastnameOption);

			if (sortOption == startTimeOption)
			{
				_listAdapter.SortByRegistrationTime();
			}
			else if (sortOption == firstNameOption)
			{
				_listAdapter.SortByFirstName();
			}
			else if (sortOption == lastNameOption)
			{
				_listAdapter.SortByFamilyName();
			}
		}

		void _listCompetitor_ScrollStateChanged(object sender, AbsListView.ScrollStateChangedEventArgs e)
		{
			try
			{
				// GetChildAt(0) is the first visible row; a top edge of 0 means that row is
				// aligned with the list's top, which happens when the list is scrolled fully up.
				View view = _listCompetitor.GetChildAt(0);
				if (view != null && view.Top == 0)
				{
					_llSortAndSearch.Visibility = ViewStates.Visible;
				}
				// Both checks run in turn: at the top with an empty search, a new touch drag first
				// shows and then hides the bar. A non-empty search keeps the bar visible so the
				// active filter stays in view.
				if (e.ScrollState == ScrollState.TouchScroll && _etSearchText.Text == string.Empty)
				{
					_llSortAndSearch.Visibility = ViewStates.Gone;
					HideKeyboard();
				}
			}
			catch (Exception ex)
			{
				// Failures are only logged, so a scroll event never ends the fragment.
				Logger.Warn(TAG, nameof(_listCompetitor_ScrollStateChanged), ex);
			}
		}

		void HideKeyboard()
		{
			// Without a focused view there is no window token to hide the keyboard from.
			if (Activity.CurrentFocus != null)
			{
				Android.Views.InputMethods.InputMethodManager inputManager = (Android.Views.InputMethods.InputMethodManager)Context.GetSystemService(Android.Content.Context.InputMethodService);
				inputManager.HideSoftInputFromWindow(Activity.CurrentFocus.WindowToken, Android.Views.InputMethods.HideSoftInputFlags.NotAlways);
			}
		}

		protected override void OnCreateParent(Bundle savedInstanceStat)
		{
		}

		protected override void OnResumeParent()
		{
			// Re-applies whichever sort option the spinner currently shows each time the fragment
			// resumes.
			var selectedSortingOption = _spinnerSort.SelectedItem;
			SortCompetitors(selectedSortingOption.ToString());
			// OnPauseParent hides the bar, so it is shown again here while a search text is still
			// active.
			if (_etSearchText.Text != "")
			{
				_llSortAndSearch.Visibility = ViewStates.Visible;
			}

			// OnSelected returns at once unless the fragment is added and visible.
			OnSelected();
		}

		protected override void OnPauseParent()
		{
			_llSortAndSearch.Visibility = ViewStates.Gone;
		}

		/// <summary>
		/// Public hook for the hosting activity's pause; releases the reader mode through
		/// OnUnselected.
		/// </summary>
		public void ActivityOnPause()
		{
			OnUnselected();
		}

		protected override void OnStopParent()
		{
		}

		protected override void OnDestroyParent()
		{
			EventDatabase.DatabaseEntryRecordChanged -= EventDatabase_DatabaseEntryRecordChanged;
		}

		public override bool UserVisibleHint
		{
			get
			{
				return base.UserVisibleHint;
			}

			set
			{
				// The base value is stored first so OnSelected's own UserVisibleHint check sees
				// the new value.
				base.UserVisibleHint = value;
				if (UserVisibleHint)
				{
					OnSelected();
				}
				else
				{
					OnUnselected();
				}
			}
		}

		public void OnSelected()
		{
			// Called from both the UserVisibleHint setter and OnResumeParent; either call may come
			// before the fragment is attached or while it is hidden.
			if (!IsAdded || !UserVisibleHint)
			{
				return;
			}

			_selected = true;
			// Clearing _isReadout lets the coming connect attempt install handlers and set the
			// reader mode again.
			_isReadout = false;
			ClearAndBind();
		}

		internal void OnUnselected()
		{
			_selected = false;
			// Binds if needed, then runs ChangeModeToNone, which removes every card handler and
			// turns the reader mode off.
			Parent?.BindToBackgroundServiceIfUnboundAndExcecute(() => ChangeModeToNone());
		}

		void ClearAndBind()
		{
			// The parent's pending queue is cleared before binding again and running
			// AfterBoundToService.
			Parent?.ClearValidConfigurationEstablishedQueue();
			Parent?.BindToBackgroundServiceIfUnboundAndExcecute(() => AfterBoundToService());
		}

		/// <summary>
		/// Load competitors from database into the list
		/// </summary>
		void LoadCompetitorsFromDatabase()
		{
			try
			{
				// Reads on the calling thread; a null result returns without adding anything,
				// leaving the list empty.
				var entries = EventDatabase.GetAllEntryRecords(EventManager.EventId);
				if (entries == null)
				{
					return;
				}

				TryToRunOnUiThread(() =>
				{
					if (entries != null && _listAdapter != null)
					{
						List<RegistrationListItem> registrations = new List<RegistrationListItem>();
						foreach (var entry in entries)
						{
							registrations.Add(CreateRegistration(entry));
						}
						_listAdapter.AddAll(registrations);
					}
				});
			}
			catch (Exception)
			{
				// Any exception from reading the records is reported as a short toast.
				TryToRunOnUiThread(() => Toast.MakeText(Activity, Resources.GetString(Resource.String.ErrorLoadingEntriesFromDatabase), ToastLength.Short).Show());
			}
		}

		RegistrationListItem CreateRegistration(EntryRecord entryRecord)
		{
			var id = entryRecord.Id;
			var fullName = entryRecord.FullName;
			var className = EventManager.Classes.GetClassName(entryRecord.ClassId);
			string cardNumber = string.Format(AppManager.BaseContext.GetString(Resource.String.StartTime), entryRecord.CardNumber);
			string club = string.Format(AppManager.BaseContext.GetString(Resource.String.ReadoutTime), entryRecord.PersonalData.Organisation);

			// For a blank full name, the placeholder text is passed as the first name with an
			// empty family name; otherwise the first and family names are passed separately.
			if (string.IsNullOrWhiteSpace(fullName))
			{
				fullName = AppManager.BaseContext.GetString(Resource.String.NoInformation);
				return ExpandableRegistrationAdapter.CreateRegistration(id, fullName, "", className, entryRecord.EntryTimeUnix, entryRecord.ReadoutTime, cardNumber, club);
			}
			return ExpandableRegistrationAdapter.CreateRegistration(id, entryRecord.FirstName, entryRecord.FamilyName, className, entryRecord.EntryTimeUnix, entryRecord.ReadoutTime, cardNumber, club);
		}

		/// <summary>
		/// Activity for manually adding competitor  
		/// </summary>
		void NewCompetitor_Click(object sender, EventArgs e)
		{
			var intent = new Intent();
			intent.SetClass(Context, typeof(AEditCompetitor));
			// SingleTop reuses an AEditCompetitor instance already on top of the task instead of
			// stacking a second one.
			intent.SetFlags(ActivityFlags.SingleTop);
			this.StartActivity(intent);
		}

		/// <summary>
		/// Activity for editing an existing competitor
		/// </summary>
		void OpenActivityToEditExistingCompetitor(Guid entryRecordId)
		{
			var intent = new Intent();
			intent.SetClass(Context, typeof(AEditCompetitor));
			// The Guid travels as its 16-byte array, so the receiving activity has to rebuild it
			// from bytes.
			intent.PutExtra("EntryRecordId", entryRecordId.ToByteArray());
			intent.SetFlags(ActivityFlags.SingleTop);
			this.StartActivity(intent);
		}

		private void EventDatabase_DatabaseEntryRecordChanged(object sender, RecordChangedEventArgs<EntryRecord> e)
		{
			// The adapter and search field are views, so the change is applied on the UI thread.
			TryToRunOnUiThread(() =>
			{
				switch (e.ChangeType)
				{
					case ChangeType.Inserted:
					case ChangeType.Updated:
						{
							// Inserts and updates share one path keyed by the record Id.
							_listAdapter.AddOrUpdate(e.Record.Id, CreateRegistration(e.Record), true);
							break;
						}
					case ChangeType.Removed:
						{
							_listAdapter.Remove(e.Record.Id);
							break;
						}
				}

				// Re-runs the current filter so a changed record is shown or hidden according to
				// the active search text.
				if (_etSearchText.Text != "")
				{
					PerformSearch(_etSearchText.Text);
				}
			});
		}

		void _listAdapter_EditButtonClick(object sender, Guid id)
		{
			OpenActivityToEditExistingCompetitor(id);
		}

		void _listAdapter_DeleteButtonClick(object sender, Guid id)
		{
			ShowDeleteCompetitorDialog(id);
		}

		/// <summary>
		/// Show dialog for deleting a competitor
		/// </summary>
		void ShowDeleteCompetitorDialog(Guid entryRecordId)
		{
			ContextThemeWrapper cw = new ContextThemeWrapper(Activity, Resource.Style.DialogAlertDeleteCompetitor);
			var alert = new Android.Support.V7.App.AlertDialog.Builder(cw);
			alert.SetMessage(Resources.GetString(Resource.String.AreYouSure)).SetCancelable(true);
			// Only the positive button deletes; the negative button just closes the dialog.
			alert.SetPositiveButton(Resources.GetString(Resource.String.yes), (s, ev) => DeleteCompetitor(entryRecordId));
			alert.SetNegativeButton(Resources.GetString(Resource.String.no), (s, ev) => { return; });

			var dialog = alert.Create();
			dialog.SetTitle(Resources.GetString(Resource.String.DeleteTitle));
			dialog.Show();
		}

		void DeleteCompetitor(Guid id)
		{
			try
			{
				// The record is loaded before deletion so its ClassId is still at hand for the
				// result list refresh.
				var entryRecord = EventDatabase.GetEntryRecord(id, false);
				EventDatabase.DeleteEntryRecord(entryRecord);
				EventManager.Results.UpdateResultList(entryRecord.ClassId);
			}
			catch (Exception ex)
			{
				// Any failure is shown as a toast with the exception message appended to the
				// localized error text.
				Activity.RunOnUiThread(() =>
				{
					Toast.MakeText(Activity, Resources.GetString(Resource.String.ErrorDeletingCurrentEntry) + ex.Message, ToastLength.Short).Show();
				});
			}
		}

		void Se_SiCardIn_Detect(object sender, SiCardEventArgs e)
		{
			// When the event asks for personal data or does not auto-assign classes, the edit
			// screen opens with the card's Siid; otherwise, if the card may be reused, an entry
			// record is created from the card, inserted and its class results updated.
			if (EventManager.EventRecord.EventSettings.AskForPersonalData || !EventManager.EventRecord.EventSettings.AutoAssignClasses)
			{
				OpenActivityToRegisterNewCompetitor(e.Card);
			}
			else
			{
				if (Parent.CheckIfCardMayBeReusedAndShowErrorMessageIfNot(e.Card.Siid))
				{
					EntryRecord entryRecord = EventManager.Activities.CreateEntryRecordFromCard(e.Card, true);
					EventDatabase.InsertEntryRecord(entryRecord);
					EventManager.Results.UpdateResultList(entryRecord.ClassId);
				}
			}
		}

		void ExtensionCommunication_SiCardReadPersoanlData_SiCardIn(object sender, SiCardEventArgs e)
		{
			// An orange button with a white plus marks a card being read; completion, failure and
			// removal each set it back to white.
			ChangeFloatingActionButtonColor(MyColor.Orange);
		}

		void CommunicationExtend_SiCardReadPersoanlDataComplete(object sender, SportidentCard card)
		{
			ChangeFloatingActionButtonColor(MyColor.WindowsBackground);
			// Same decision as Se_SiCardIn_Detect, but here the card comes from a completed
			// personal-data read.
			if (EventManager.EventRecord.EventSettings.AskForPersonalData || !EventManager.EventRecord.EventSettings.AutoAssignClasses)
			{
				OpenActivityToRegisterNewCompetitor(card);
			}
			else
			{
				if (Parent.CheckIfCardMayBeReusedAndShowErrorMessageIfNot(card.Siid))
				{
					EntryRecord entryRecord = EventManager.Activities.CreateEntryRecordFromCard(card, true);
					EventDatabase.InsertEntryRecord(entryRecord);
					EventManager.Results.UpdateResultList(entryRecord.ClassId);
				}
			}
		}

		void ExtensionCommunication_SiCardReadFailed(object sender, InstructionEventArgs e)
		{
			ChangeFloatingActionButtonColor(MyColor.WindowsBackground);
		}

		void ExtensionCommunication_SiCardOut(object sender, SiCardEventArgs e)
		{
			ChangeFloatingActionButtonColor(MyColor.WindowsBackground);
		}

		void OpenActivityToRegisterNewCompetitor(SportidentCard card)
		{
			TryToRunOnUiThread(() =>
			{
				var intent = new Intent();
				intent.SetClass(Context, typeof(AEditCompetitor));
				intent.PutExtra("Siid", card.Siid);
				// Card data is copied only if the event reads personal data from cards and the
				// card is not a rental card; otherwise all four keys are still sent, as empty
				// strings.
				if (EventManager.EventRecord.EventSettings.ReadPersonalDataFromCard && !StaticDatabase.IsRentalCard(card.Siid))
				{
					intent.PutExtra("FirstName", card.PersonalData.FirstName);
					intent.PutExtra("FamilyName", card.PersonalData.LastName);
					// BaseTc cards always pass an empty club.
					intent.PutExtra("Club", card.CardType == CardType.BaseTc ? "" : card.PersonalData.Club);
					// The helper extracts the year from the card's date-of-birth string.
					intent.PutExtra("YearOfBirth", StringHelper.GetYearOfBirthFromPersonalCardDataString(card.PersonalData.DateOfBirth));
				}
				else
				{
					intent.PutExtra("FirstName", "");
					intent.PutExtra("FamilyName", "");
					intent.PutExtra("Club", "");
					intent.PutExtra("YearOfBirth", "");
				}
				intent.SetFlags(ActivityFlags.SingleTop);
				this.StartActivity(intent);
			});
		}

		void ChangeFloatingActionButtonColor(int myColor)
		{
			TryToRunOnUiThread(() =>
			{
				Android.Content.Res.ColorStateList colorStateList;
				int icon;
				// Any value other than MyColor.Orange falls to the white background with the plain
				// plus icon.
				switch (myColor)
				{
					case MyColor.Orange:
						{
							colorStateList = Android.Content.Res.ColorStateList.ValueOf(new Android.Graphics.Color(Android.Support.V4.Content.ContextCompat.GetColor(Parent, Resource.Color.MyOrange)));
							icon = Resource.Drawable.plus_white;
							break;
						}
					case MyColor.WindowsBackground:
					default:
						{
							colorStateList = Android.Content.Res.ColorStateList.ValueOf(new Android.Graphics.Color(Android.Support.V4.Content.ContextCompat.GetColor(Parent, Resource.Color.white)));
							icon = Resource.Drawable.plus;
							break;
						}
				}
				_btnNewCompetitor.BackgroundTintList = colorStateList;
				_btnNewCompetitor.SetImageResource(icon);
			});
		}

		void AfterBoundToService()
		{
			// Nothing is subscribed unless the parent exists and is bound to the service.
			if (Parent == null || !Parent.CheckIfBound())
			{
				return;
			}

			Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SetupStateChanged -= CommunicationExtension_SetupStateChanged;
			// This handler stays attached across mode changes, so every setup-state change from
			// the service triggers a fresh NewConnectAttempt.
			Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SetupStateChanged += CommunicationExtension_SetupStateChanged;
			NewConnectAttempt();
		}

		void CommunicationExtension_SetupStateChanged(object sender, CommunicationExtension.SetupStateChangedEventArgs e)
		{
			NewConnectAttempt();
		}

		void NewConnectAttempt()
		{
			// Retries arriving after OnUnselected stop here.
			if (!_selected)
			{
				return;
			}

			if (Parent == null || !Parent.CheckIfBound())
			{
				return;
			}

			Parent.CheckIfDeviceIsAwakeNowIfConnected();
			var state = Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.GetSetupState();
			switch (state)
			{
				// Only a connected device of a supported family (AllExceptSrrDongles) gets a mode;
				// every other state falls to the default case and waits for the next
				// SetupStateChanged.
				case CommunicationExtension.DeviceSetupState.Connected when Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.GetIsSupportedProductFamily(CommunicationExtension.SupportedProductFamily.AllExceptSrrDongles):
					{
						//in this view we either want to read card to get person data or just detect card
						if (Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.GetHasValidConfigurationForMode(CommunicationExtension.CommunicationMode.ReadPersonalDataOnly))
						{
							//currently in correct mode or we don't care about the current mode.
							if (EventManager.EventRecord.EventSettings.ReadPersonalDataFromCard)
							{
								// With ReadPersonalDataFromCard on, the four read handlers are
								// attached; with it off, only the detect handler is attached.
								ChangeModeToReadPersonalDataOnly();
							}
							else
							{
								ChangeModeToDetectOnly();
							}
						}
						else
						{
							// We are not in the correct mode or any of the configured standard modes -> need to correct
							Parent.SetAcceptableMode(CommunicationExtension.CommunicationMode.ReadCards);
							// The queued action re-enters NewConnectAttempt once a valid
							// configuration exists, which then reaches the branch above.
							Parent.AfterBoundWaitForValidConfigurationEstablishedAndExecuteInQueue(() =>
							{
								NewConnectAttempt();
								return;
							});
						}
						break;
					}
				default:
					{
						break;
					}
			}
		}

		void ChangeModeToNone()
		{
			if (Parent == null || !Parent.CheckIfBound())
			{
				return;
			}

			// All handlers of both modes are removed, since either mode may have been the one
			// installed.
			Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardIn_DetectMode -= Se_SiCardIn_Detect;
			Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardIn -= ExtensionCommunication_SiCardReadPersoanlData_SiCardIn;
			Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardReadCompleteGetCard -= CommunicationExtend_SiCardReadPersoanlDataComplete;
			Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardOut -= ExtensionCommunication_SiCardOut;
			Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardReadFailed -= ExtensionCommunication_SiCardReadFailed;

			Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SetModeNone();

			// Cleared so the next connect attempt may install a mode again.
			_isReadout = false;
		}

		void ChangeModeToReadPersonalDataOnly()
		{
			if (Parent == null || !Parent.CheckIfBound())
			{
				return;
			}

			// While a mode is installed, switching between the two modes needs _isReadout cleared
			// first by OnSelected or ChangeModeToNone.
			if (_isReadout)
			{
				return;
			}

			// Each handler is removed before being added, keeping exactly one subscription per
			// event.
			Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardReadCompleteGetCard -= CommunicationExtend_SiCardReadPersoanlDataComplete;
			Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardReadCompleteGetCard += CommunicationExtend_SiCardReadPersoanlDataComplete;
			Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardIn -= ExtensionCommunication_SiCardReadPersoanlData_SiCardIn;
			Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardIn += ExtensionCommunication_SiCardReadPersoanlData_SiCardIn;
			Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardOut -= ExtensionCommunication_SiCardOut;
			Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardOut += ExtensionCommunication_SiCardOut;
			Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardReadFailed -= ExtensionCommunication_SiCardReadFailed;
			Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardReadFailed += ExtensionCommunication_SiCardReadFailed;

			// The reader is switched only after the handlers are attached.
			Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SetModePersonalDataOnly();

			// Marks the mode as installed so further attempts return early.
			_isReadout = true;
		}

		void ChangeModeToDetectOnly()
		{
			if (Parent == null || !Parent.CheckIfBound())
			{
				return;
			}

			if (_isReadout)
			{
				return;
			}

			// Detect mode uses a single event; removing before adding keeps one subscription.
			Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardIn_DetectMode -= Se_SiCardIn_Detect;
			Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardIn_DetectMode += Se_SiCardIn_Detect;

			Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SetModeDetectOnly();

			_isReadout = true;
		}
	}
}
