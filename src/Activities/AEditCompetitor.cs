/*
 * Runs the screen for registering a new competitor entry or editing an existing one. The mode
 * depends on whether the launching intent carries an entry record id. Spinners and the
 * time-override dialogs write straight into the shared `_entryRecord` and re-run evaluation. Text
 * fields are copied back only when the confirm item passes validation, and `SaveCompetitorData`
 * then inserts or updates the record, refreshes the affected result lists and may sync the
 * competitor database. While the background service is bound, card communication is put into
 * detect-only mode so a read card can replace the card number, and it is switched back to none
 * before the activity leaves or unbinds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.Design.Widget;
using Android.Support.V7.Widget;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using MiniReader.Application;
using MiniReader.Application.Event;
using MiniReader.Dialogs;
using MiniReader.Entities;
using MiniReader.Entities.Event;
using MiniReader.Helpers;
using SPORTident.Communication;

namespace MiniReader.Activities
{
	/// <summary>
	/// The locked orientation keeps the device from rotating this screen, and SingleTask keeps one
	/// instance of the activity.
	/// </summary>
	[Activity(Label = "@string/aecp_registerCompetitorTitle", ScreenOrientation = ScreenOrientation.Locked, LaunchMode = LaunchMode.SingleTask)]

	public class AEditCompetitor : ActivityBaseClassWithService
	{
		public const string TAG = "AEditCompetitor";

		private Spinner _sp_class;
		private Spinner _sp_sex;
		private Spinner _sp_evaluation;
		private ArrayAdapter _classAdapter;
		private ArrayAdapter _sexAdapter;
		private List<KeyValuePair<string, string>> _sexList;
		private ArrayAdapter _evaluationAdapter;
		private List<KeyValuePair<ResultStatus, string>> _evaluationList;
		private EditText _et_cardNumber;
		private EditText _et_firstName;
		private EditText _et_familyName;
		private EditText _et_club;
		private EditText _et_city;
		private EditText _et_yearOfBirth;
		private EditText _et_memberId;
		private EditText _et_result;
		private EditText _et_startTime;
		private EditText _et_finishTime;
		private TextInputLayout _til_cardNumber;
		private TextInputLayout _til_firstName;
		private TextInputLayout _til_familyName;
		private TextInputLayout _til_club;
		private TextInputLayout _til_yearOfBirth;
		private TextInputLayout _til_startTime;
		private TextInputLayout _til_finishTime;
		private LinearLayout _ll_sectionOverride;
		private Button _btn_editSplitTimes;

		/// <summary>
		/// Makes `ChangeCommunicationOperatingModeToNone` unsubscribe and call `SetModeNone` only
		/// once per switch to detect-only. `ChangeCommunicationOperatingModeToDetectOnly` sets it
		/// back to false.
		/// </summary>
		private bool _operatingModeSetToNone;
		/// <summary>
		/// Set after a successful save so further taps on the confirm item are ignored while the
		/// activity finishes.
		/// </summary>
		private bool _formSuccessfullySubmitted;
		/// <summary>
		/// Taken from the `AutoPrintSplitTimes` setting only when the form is opened from a card
		/// data record; otherwise it stays false and nothing is printed on save.
		/// </summary>
		private bool _printSplitTimesOnSave;
		private EntryRecord _entryRecord;
		/// <summary>
		/// Selects insert or update in `SaveCompetitorData`. It also changes the unassigned-class
		/// warning, the unchanged-card shortcut in validation and the card-mismatch message.
		/// </summary>
		private bool _isNewEntryRecord;
		/// <summary>
		/// The class at load time for an edited entry. On save, a different current class causes
		/// both the old and the new class result lists to be refreshed.
		/// </summary>
		private Guid _oldClassId;
		/// <summary>
		/// Lets `ValidateCardNumber` skip the in-use check for an unchanged card number. The skip
		/// does not apply if the record had result data on load and has none now.
		/// </summary>
		private bool _hadResultDataOnLoad;

		/// <summary>
		/// One to eight digits, e.g. "2001234" passes while "12a" or a nine-digit number fails; "0"
		/// also passes and is treated specially later.
		/// </summary>
		private Regex _regexSICard = new Regex("^[0-9]{1,8}$");
		/// <summary>
		/// Four digits starting with 19 or 20, so 1900 to 2099; "1985" passes, "85" and "2150"
		/// fail. An empty field is accepted separately by `ValidateYearOfBirth`.
		/// </summary>
		private Regex _regexYearOfBirth = new Regex("^(19|20)[0-9]{2}$");

		/// <summary>
		/// Request codes let `OnActivityResult` tell the split-time editor's result from the
		/// competitor picker's result.
		/// </summary>
		private const int EDIT_SPLIT_TIMES_REQUEST_CODE = 20;
		private const int SELECT_COMPETITOR_REQUEST_CODE = 30;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			Logger.Debug(TAG, "OnCreate", "Begin");
			base.OnCreate(savedInstanceState);
			// Registers the callbacks that switch card communication to detect-only after binding
			// and back to none before unbinding, using the `OnStartOnStop` subscription type.
			this.SetupLifecycleActions(SubscribeType.OnStartOnStop, this.AfterBoundToBackgroundService, this.BeforeUnboundFromBackgroundService);

			// Look
			this.SetTheme(Resource.Style.TutTheme2);
			SetContentView(Resource.Layout.activity_aeditcompetitor);

			// Setup the toolbar
			var toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
			SetSupportActionBar(toolbar);
			SupportActionBar.SetDisplayHomeAsUpEnabled(true);
			SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.ic_arrow_back_white_24dp);
			this.SetActivityTitle(Resource.String.aecp_registerCompetitorTitle);

			DisplayMetrics displayMetrics = new DisplayMetrics();
			// Real metrics include system bars. Each dropdown below is half the screen width minus
			// 70 pixels, e.g. 1080 px gives 470 px.
			this.WindowManager.DefaultDisplay.GetRealMetrics(displayMetrics);

			// Widgets
			this._sp_class = FindViewById<Spinner>(Resource.Id.aecp_sp_class);
			this._sp_class.DropDownWidth = (displayMetrics.WidthPixels / 2) - 70;
			// Gives the class spinner an adapter with the unassigned entry selected before any
			// record exists. `DecideBetweenNewAndEdit` repopulates it later.
			this.SetClassSpinnerValue(Class.UNASSIGNED_CLASS_NAME);
			this._sp_class.ItemSelected += this._spinnerClass_ItemSelected;

			this._sp_sex = FindViewById<Spinner>(Resource.Id.aecp_sp_sex);
			this._sp_sex.DropDownWidth = (displayMetrics.WidthPixels / 2) - 70;
			this.InitializeSexSpinner();
			// A null key selects the "-" entry at index 0.
			this.SetSexSpinnerValue(null);
			this._sp_sex.ItemSelected += this._spinnerSex_ItemSelected;

			this._sp_evaluation = FindViewById<Spinner>(Resource.Id.aecp_sp_evaluation);
			this._sp_evaluation.DropDownWidth = (displayMetrics.WidthPixels / 2) - 70;
			this.InitializeEvaluationSpinner();
			// Auto is the first evaluation entry and therefore the default.
			this.SetEvaluationSpinnerValue(ResultStatus.Auto);
			this._sp_evaluation.ItemSelected += this._spinnerEvaluation_ItemSelected;

			this._et_result = FindViewById<EditText>(Resource.Id.aecp_et_result);
			// Display only; `UpdateResultUiElements` writes the evaluated result string here.
			this._et_result.Enabled = false;

			this._et_startTime = FindViewById<EditText>(Resource.Id.aecp_et_startTime);
			// The start and finish fields open a date-time picker on click instead of taking typed
			// text.
			this._et_startTime.Click += this._etStartTimeOverride_Click;
			this._til_startTime = FindViewById<TextInputLayout>(Resource.Id.aecp_til_startTime);

			this._et_finishTime = FindViewById<EditText>(Resource.Id.aecp_et_finishTime);
			this._et_finishTime.Click += this._etFinishTimeOverride_Click;
			this._til_finishTime = FindViewById<TextInputLayout>(Resource.Id.aecp_til_finishTime);

			this._et_cardNumber = FindViewById<EditText>(Resource.Id.aecp_et_cardNumber);
			this._et_firstName = FindViewById<EditText>(Resource.Id.aecp_et_firstName);
			this._et_familyName = FindViewById<EditText>(Resource.Id.aecp_et_familyName);
			this._et_club = FindViewById<EditText>(Resource.Id.aecp_et_club);
			this._et_city = FindViewById<EditText>(Resource.Id.aecp_et_city);
			this._et_yearOfBirth = FindViewById<EditText>(Resource.Id.aecp_et_yearOfBirth);
			this._et_memberId = FindViewById<EditText>(Resource.Id.aecp_et_memberId);
			this._til_cardNumber = FindViewById<TextInputLayout>(Resource.Id.aecp_til_cardNumber);
			this._til_firstName = FindViewById<TextInputLayout>(Resource.Id.aecp_til_firstName);
			this._til_familyName = FindViewById<TextInputLayout>(Resource.Id.aecp_til_familyName);
			this._til_club = FindViewById<TextInputLayout>(Resource.Id.aecp_til_club);
			this._til_yearOfBirth = FindViewById<TextInputLayout>(Resource.Id.aecp_til_yearOfBirth);
			this._ll_sectionOverride = FindViewById<LinearLayout>(Resource.Id.aecp_ll_sectionOverride);

			this._btn_editSplitTimes = FindViewById<Button>(Resource.Id.aecp_btn_editSplitTimes);
			this._btn_editSplitTimes.Click += this._btn_editSplitTimes_Click;

			byte[] entryRecordIdByteArray = this.Intent.GetByteArrayExtra("EntryRecordId");
			// A missing extra yields `Guid.Empty`, which `DecideBetweenNewAndEdit` treats as
			// new-entry mode.
			Guid entryRecordId = (entryRecordIdByteArray != null) ? new Guid(entryRecordIdByteArray) : Guid.Empty;
			this.DecideBetweenNewAndEdit(entryRecordId);
		}

		/// <summary>
		/// Reports Canceled to the caller and resets card communication before the base class
		/// finishes the activity. `OnOptionsItemSelected` also routes every non-confirm item, such
		/// as the toolbar arrow, here.
		/// </summary>
		public override void OnBackPressed()
		{
			this.ShowToastShort(Resources.GetString(Resource.String.act_aec_cancelBecauseOfBackButton));
			this.SetResult(Result.Canceled);
			this.ChangeCommunicationOperatingModeToNone();
			base.OnBackPressed();
		}

		/// <summary>
		/// Re-runs evaluation and refreshes the result, start and finish fields each time the
		/// stopped activity is shown again.
		/// </summary>
		protected override void OnRestart()
		{
			base.OnRestart();
			this.UpdateResultUiElements();
		}

		/// <summary>
		/// Hands the split-time editor everything it needs, including the class id as bytes and the
		/// serialized result data. Its OK result replaces the whole `ResultData` in
		/// `OnActivityResult`.
		/// </summary>
		private void _btn_editSplitTimes_Click(object sender, EventArgs e)
		{
			Intent splitTimesIntent = new Intent();
			splitTimesIntent.SetClass(this.BaseContext, typeof(AEditSplitTimes));
			splitTimesIntent.PutExtra("EntryRecord.FullName", this._entryRecord.FullName);
			splitTimesIntent.PutExtra("EntryRecord.CardNumber", this._entryRecord.CardNumber);
			splitTimesIntent.PutExtra("EntryRecord.ClassId", _entryRecord.ClassId.ToByteArray());
			splitTimesIntent.PutExtra("EntryRecord.SerializedResultData", this._entryRecord.SerializedResultData);
			this.StartActivityForResult(splitTimesIntent, EDIT_SPLIT_TIMES_REQUEST_CODE);
		}

		private void _etStartTimeOverride_Click(object sender, EventArgs e)
		{
			this.EditStartTimeOverrideClick();
		}

		private void _etFinishTimeOverride_Click(object sender, EventArgs e)
		{
			this.EditFinishTimeOverrideClick();
		}

		/// <summary>
		/// Proposes a start time in priority order: an existing override, then the start punch's
		/// clock time, then the first split after the start, else the event zero time.
		/// `DateTime.MinValue` marks an unset value, e.g. no override and a start punch at 10:02
		/// proposes 10:02.
		/// </summary>
		private void EditStartTimeOverrideClick()
		{
			DateTime proposedDateTime = EventManager.EventRecord.RaceData.ZeroTime;
			if (this._entryRecord.ResultData.StartTimeOverride != DateTime.MinValue)
			{
				proposedDateTime = this._entryRecord.ResultData.StartTimeOverride;
			}
			else if (this._entryRecord.ResultData.SplitTimes != null)
			{
				SplitTime startPunch = this._entryRecord.ResultData.SplitTimes.FirstOrDefault(s => s.IsStartPunch);
				if (startPunch != null && startPunch.ClockTime != DateTime.MinValue)
				{
					proposedDateTime = startPunch.ClockTime;
				} else if (EventHelper.GetFirstSplitTimeAfterStart(this._entryRecord.ResultData.SplitTimes) != null) {
					proposedDateTime = EventHelper.GetFirstSplitTimeAfterStart(this._entryRecord.ResultData.SplitTimes).ClockTime;
				}
			}
			this.ShowTimePickerDialog(this.GetString(Resource.String.amtp_dialogTitle_startTime), proposedDateTime, true);
		}

		/// <summary>
		/// Mirrors the start case for the finish: an existing override, then the finish punch, then
		/// the last split before the finish, else the event zero time.
		/// </summary>
		private void EditFinishTimeOverrideClick()
		{
			DateTime proposedDateTime = EventManager.EventRecord.RaceData.ZeroTime;
			if (this._entryRecord.ResultData.FinishTimeOverride != DateTime.MinValue)
			{
				proposedDateTime = this._entryRecord.ResultData.FinishTimeOverride;
			}
			else if (this._entryRecord.ResultData.SplitTimes != null)
			{
				SplitTime finishPunch = this._entryRecord.ResultData.SplitTimes.FirstOrDefault(s => s.IsFinishPunch);
				if (finishPunch != null && finishPunch.ClockTime != DateTime.MinValue)
				{
					proposedDateTime = finishPunch.ClockTime;
				}
				else if (EventHelper.GetLastSplitTimeBeforeFinish(this._entryRecord.ResultData.SplitTimes) != null)
				{
					proposedDateTime = EventHelper.GetLastSplitTimeBeforeFinish(this._entryRecord.ResultData.SplitTimes).ClockTime;
				}
			}
			this.ShowTimePickerDialog(this.GetString(Resource.String.amtp_dialogTitle_finishTime), proposedDateTime, false);
		}

		/// <summary>
		/// The negative button clears the override to `DateTime.MinValue` rather than leaving it as
		/// it was, and the positive button stores the picked time. Both then re-evaluate and
		/// refresh the result fields.
		/// </summary>
		private void ShowTimePickerDialog(string title, DateTime proposedDateTime, bool startOverride)
		{
			var dialog = new DateTimePickerDialogBuilder(this);
			dialog.SelectedDateTime = proposedDateTime;

			dialog.SetTitle(title);
			dialog.SetCancelable(true);

			dialog.SetNegativeButton(this.GetString(Resource.String.general_cancel), (s, a) => {
				if (startOverride)
				{
					this._entryRecord.ResultData.StartTimeOverride = DateTime.MinValue;
				}
				else
				{
					this._entryRecord.ResultData.FinishTimeOverride = DateTime.MinValue;
				}
				this.UpdateResultUiElements();
			});

			dialog.SetPositiveButton(this.GetString(Resource.String.general_OK), (s, a) => {
				if (startOverride)
				{
					this._entryRecord.ResultData.StartTimeOverride = dialog.SelectedDateTime;
				}
				else
				{
					this._entryRecord.ResultData.FinishTimeOverride = dialog.SelectedDateTime;
				}
				this.UpdateResultUiElements();
			});

			dialog.Show();
		}

		/// <summary>
		/// Writes the class into the record at once and re-evaluates, so the shown result follows
		/// the newly selected class.
		/// </summary>
		private void _spinnerClass_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
		{
			this._entryRecord.ClassId = GetClassSpinnerValue();
			this.UpdateResultUiElements();
		}

		/// <summary>
		/// Sex is stored directly with no re-evaluation.
		/// </summary>
		private void _spinnerSex_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
		{
			this._entryRecord.PersonalData.Sex = GetSexSpinnerValue();
		}

		/// <summary>
		/// Stores the manual evaluation choice, with Auto meaning no override, and refreshes the
		/// evaluated result.
		/// </summary>
		private void _spinnerEvaluation_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
		{
			this._entryRecord.ResultData.ResultStatusOverride = GetEvaluationSpinnerValue();
			this.UpdateResultUiElements();
		}

		/// <summary>
		/// An id that is not empty loads that record for editing and shows the override section. A
		/// record that cannot be found shows a toast, resets communication and finishes. Otherwise
		/// a fresh entry is prepared, optionally prefilled from raw card extras or a card data
		/// record, and the competitor picker may be launched.
		/// </summary>
		private void DecideBetweenNewAndEdit(Guid competitorId)
		{
			if (competitorId != Guid.Empty)
			{
				this._isNewEntryRecord = false;
				this.SetActivityTitle(Resource.String.aecp_competitorTitle);
				this.SupportActionBar.Title = this.Title;
				this._ll_sectionOverride.Visibility = ViewStates.Visible;

				this._entryRecord = EventDatabase.GetEntryRecord(competitorId, true);
				if (this._entryRecord == null)
				{
					this.RunOnUiThread(() => {
						this.ShowToastShort(Resources.GetString(Resource.String.act_aec_noCompetitorFound));
						this.ChangeCommunicationOperatingModeToNone();
						this.Finish();
					});
					return;
				}

				// Snapshots the class and result presence at load time for the later comparisons
				// in validation and saving.
				this._oldClassId = this._entryRecord.ClassId;
				this._hadResultDataOnLoad = this._entryRecord.ResultData.HasResultData;

				this.UpdateUiElements();
				return;
			}

			// New Competitor
			this._isNewEntryRecord = true;
			// New entry: a blank record tied to the current event and a cleared form with the
			// override section hidden.
			this.SetActivityTitle(Resource.String.aecp_registerCompetitorTitle);
			this._entryRecord = new EntryRecord();
			this._entryRecord.EventId = EventManager.EventId;
			this.ResetUi();

			this.SetClassSpinnerValue(EventManager.Activities.GetDefaultClassNameForNewEntry());

			// Pass raw card data
			string siiiidString = this.Intent.GetCharSequenceExtra("Siid");
			if (!string.IsNullOrEmpty(siiiidString))
			{
				this._et_cardNumber.Text = siiiidString;
				string firstNameString = this.Intent.GetCharSequenceExtra("FirstName");
				if (!string.IsNullOrEmpty(firstNameString))
				{
					this._et_firstName.Text = firstNameString;
				}
				string familyNameString = this.Intent.GetCharSequenceExtra("FamilyName");
				if (!string.IsNullOrEmpty(familyNameString))
				{
					this._et_familyName.Text = familyNameString;
				}
				string clubString = this.Intent.GetCharSequenceExtra("Club");
				if (!string.IsNullOrEmpty(clubString))
				{
					this._et_club.Text = clubString;
				}
				string yearOfBirthString = this.Intent.GetCharSequenceExtra("YearOfBirth");
				if (!string.IsNullOrEmpty(yearOfBirthString))
				{
					this._et_yearOfBirth.Text = yearOfBirthString;
				}
			}

			// Pass Card data record id
			byte[] cardDataRecordIdByteArray = this.Intent.GetByteArrayExtra("RawCardDataId");
			Guid cardDataRecordId = (cardDataRecordIdByteArray != null) ? new Guid(cardDataRecordIdByteArray) : Guid.Empty;
			if (cardDataRecordId != Guid.Empty)
			{
				this._printSplitTimesOnSave = AppManager.Settings.AutoPrintSplitTimes;
				CardDataRecord cardDataRecord = EventDatabase.GetCardDataRecord(cardDataRecordId);
				this._entryRecord = EventManager.Activities.CreateEntryRecordFromCardDataRecord(cardDataRecord);
				EventManager.Activities.AssignClassByCardDataRecordCreateNewIfNecessary(this._entryRecord, cardDataRecord);
				this._ll_sectionOverride.Visibility = ViewStates.Visible;
				this.UpdateUiElements();
			}

			// Reached only for new entries, since the edit path has already returned. The picker
			// receives the record's card number, or the raw card extra when that is null.
			if (SportidentCenter.CurrentUser.MayUseCompetitorDatabases && EventManager.EventRecord.EventSettings.CompetitorDatabaseId != Guid.Empty)
			{
				string cardNumberString = this._entryRecord.CardNumber ?? siiiidString;
				Intent selectCompetitorIntent = new Intent();
				selectCompetitorIntent.SetClass(this.BaseContext, typeof(ASelectCompetitor));
				selectCompetitorIntent.PutExtra("EntryRecord.CardNumber", cardNumberString);
				selectCompetitorIntent.SetFlags(ActivityFlags.SingleTop);
				this.StartActivityForResult(selectCompetitorIntent, SELECT_COMPETITOR_REQUEST_CODE);
			}
		}

		public override bool OnCreateOptionsMenu(IMenu menu)
		{
			this.MenuInflater.Inflate(Resource.Menu.menu_confirm, menu);
			return base.OnCreateOptionsMenu(menu);
		}

		/// <summary>
		/// Confirm submits only until a save succeeds. Any other item is handled as a back press,
		/// which cancels the form.
		/// </summary>
		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			switch (item.ItemId)
			{
				case Resource.Id.menuConfirm:
					if (!this._formSuccessfullySubmitted)
					{
						this.ValidateAndSubmitForm();
					}
					break;
				default:
					this.OnBackPressed();
					break;
			}
			return base.OnOptionsItemSelected(item);
		}

		protected override void OnActivityResult(int requestCode, Result resultCode, Intent resultIntent)
		{
			// Any result other than Ok, such as the child being cancelled, leaves the record
			// untouched.
			if (resultCode != Result.Ok)
			{
				return;
			}
			switch (requestCode)
			{
				case AEditCompetitor.EDIT_SPLIT_TIMES_REQUEST_CODE:
					// The edited split times come back serialized and replace the record's whole
					// result data before re-evaluation.
					byte[] serializedResultData = resultIntent.GetByteArrayExtra("EntryRecord.SerializedResultData");
					CompetitorResultData results = Record.DeserializeObjectFromByteArray<CompetitorResultData>(serializedResultData);
					this._entryRecord.ResultData = results;
					this.UpdateResultUiElements();
					break;
				case AEditCompetitor.SELECT_COMPETITOR_REQUEST_CODE:
					// The picked competitor id arrives serialized. If no matching competitor
					// record exists, the form stays as it is.
					byte[] idByteArray = resultIntent.GetByteArrayExtra("CompetitorRecord.Id");
					Guid competitorRecordId = Record.DeserializeObjectFromByteArray<Guid>(idByteArray);
					CompetitorRecord competitorRecord = StaticDatabase.GetCompetitorRecord(competitorRecordId);
					if (competitorRecord != null)
					{
						this.LoadCompetitorFromStaticDatabase(competitorRecord);
					}
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Validates the form fields then stores the competitor in the database.
		/// </summary>
		private void ValidateAndSubmitForm()
		{
			this.ClearInputErrors();
			// The `&&` chain stops at the first failing check, so only that field shows its error
			// and receives focus.
			if (this.ValidateCardNumber() && this.ValidateFirstName() && this.ValidateYearOfBirth())
			{
				if (EventManager.EventRecord.EventSettings.AutoAssignClasses == false)
				{
					// With auto-assignment off and more than one class, an unassigned selection
					// asks for confirmation. This happens for new entries and for edits that had a
					// class, e.g. an edit moving from class A to unassigned asks, while one
					// already unassigned on load saves silently.
					if (EventManager.EventRecord.ClassCourseData.Classes.Values.Count > 1 && this.GetClassSpinnerValue() == Class.UNASSIGNED_CLASS_ID)
					{
						if (this._isNewEntryRecord || this._oldClassId != Class.UNASSIGNED_CLASS_ID)
						{
							// Only the Yes action submits; otherwise the form stays open
							// unchanged.
							this.ShowYesNoDialog(Resources.GetString(Resource.String.act_aec_classUnassigned), Resources.GetString(Resource.String.act_aec_classUnassignedExplanation), () => {
								this.SubmitFormAndCloseActivityOnSuccess();
							});
							return;
						}
					}
				}
				this.SubmitFormAndCloseActivityOnSuccess();
			}
		}

		/// <summary>
		/// A failed save returns early, leaving the submitted flag false so the user can retry. On
		/// success, printing of split times is started if enabled, then the activity returns Ok.
		/// </summary>
		private void SubmitFormAndCloseActivityOnSuccess()
		{
			if (!this.SaveCompetitorData())
			{
				return; // Abort because some error occured.
			}
			this._formSuccessfullySubmitted = true;

			if (this._printSplitTimesOnSave)
			{
				EventManager.Activities.StartPrintIndividualResultThread(this, this._entryRecord);
			}
			this.ShowToastShort(Resources.GetString(Resource.String.act_aec_competitorSaved));
			this.CloseCompetitorActivity();
		}

		/// <summary>
		/// Maps the displayed name back to an id. The unassigned entry is matched by name so it
		/// never goes to the class lookup.
		/// </summary>
		private Guid GetClassSpinnerValue()
		{
			// EntryList unassigned option, for sorting it at the bottom
			if (this._sp_class.SelectedItem.ToString() == Class.UNASSIGNED_CLASS_NAME)
			{
				return Class.UNASSIGNED_CLASS_ID;
			}
			return EventManager.Classes.SelectClassIdByClassName(this._sp_class.SelectedItem.ToString());
		}

		/// <summary>
		/// Rebuilds the adapter from the current classes on every call, so a class created during
		/// this screen appears. The unassigned entry is always last. An unknown name falls back to
		/// it, e.g. classes A and B give [A, B, unassigned], and "C" gives position -1 and selects
		/// index 2.
		/// </summary>
		private void SetClassSpinnerValue(string className)
		{
			List<string> list = new List<string>();
			foreach (Class currentClass in EventManager.EventRecord.ClassCourseData.Classes.Values)
			{
				if (currentClass.Id != Class.UNASSIGNED_CLASS_ID)
				{
					list.Add(currentClass.Name);
				}
			}
			list.Add(Class.UNASSIGNED_CLASS_NAME);

			this._classAdapter = new ArrayAdapter(this, Resource.Layout.support_simple_spinner_dropdown_item, list.ToArray());
			this._classAdapter.SetDropDownViewResource(Resource.Layout.spinner_dropdown_item);
			if (this._sp_class != null)
			{
				this._sp_class.Adapter = this._classAdapter;
			}

			int position = this._classAdapter.GetPosition(className);
			this._sp_class?.SetSelection((position >= 0) ? position : this._classAdapter.GetPosition(Class.UNASSIGNED_CLASS_NAME));
		}

		/// <summary>
		/// The adapter shows only the labels, so a spinner position equals the index into
		/// `_sexList`; null stands for no sex given.
		/// </summary>
		private void InitializeSexSpinner()
		{
			this._sexList = new List<KeyValuePair<string, string>>()
			{
				new KeyValuePair<string, string>(null, "-"),
				new KeyValuePair<string, string>("F", Resources.GetString(Resource.String.act_aec_women)),
				new KeyValuePair<string, string>("M", Resources.GetString(Resource.String.act_aec_men))
			};
			this._sexAdapter = new ArrayAdapter(this, Resource.Layout.support_simple_spinner_dropdown_item, this._sexList.Select(i => i.Value).ToList());
			this._sexAdapter.SetDropDownViewResource(Resource.Layout.spinner_dropdown_item);
			if (this._sp_sex != null)
			{
				this._sp_sex.Adapter = this._sexAdapter;
			}
		}

		/// <summary>
		/// An `ArrayAdapter` reports an item's position as its id, so `SelectedItemId` indexes
		/// `_sexList` directly.
		/// </summary>
		private string GetSexSpinnerValue()
		{
			int position = (int)this._sp_sex.SelectedItemId;
			return this._sexList[position].Key;
		}

		private void SetSexSpinnerValue(string value)
		{
			// A key missing from the list, e.g. "X", selects index 0, the "-" entry.
			int position = this._sexList.FindIndex(s => s.Key == value);
			this._sp_sex?.SetSelection((position >= 0) ? position : 0);
		}

		/// <summary>
		/// The list order is the dropdown order, and position maps back to a `ResultStatus` the
		/// same way as for the sex spinner.
		/// </summary>
		private void InitializeEvaluationSpinner()
		{
			this._evaluationList = new List<KeyValuePair<ResultStatus, string>>()
			{
				new KeyValuePair<ResultStatus, string>(ResultStatus.Auto, Resources.GetString(Resource.String.rsv_evaluationOption_Auto)),
				new KeyValuePair<ResultStatus, string>(ResultStatus.OK, Resources.GetString(Resource.String.rsv_evaluationOption_OK)),
				new KeyValuePair<ResultStatus, string>(ResultStatus.DidNotStart, Resources.GetString(Resource.String.rsv_evaluationOption_NotStarted)),
				new KeyValuePair<ResultStatus, string>(ResultStatus.DidNotFinish, Resources.GetString(Resource.String.rsv_evaluationOption_NotFinished)),
				new KeyValuePair<ResultStatus, string>(ResultStatus.Disqualified, Resources.GetString(Resource.String.rsv_evaluationOption_Disqualified)),
				new KeyValuePair<ResultStatus, string>(ResultStatus.MissingPunch, Resources.GetString(Resource.String.rsv_evaluationOption_MissingPunch)),
				new KeyValuePair<ResultStatus, string>(ResultStatus.Overtime, Resources.GetString(Resource.String.rsv_evaluationOption_Overtime)),
				new KeyValuePair<ResultStatus, string>(ResultStatus.NotCompeting, Resources.GetString(Resource.String.rsv_evaluationOption_NotPartOfCompetition))
			};
			this._evaluationAdapter = new ArrayAdapter(this, Resource.Layout.support_simple_spinner_dropdown_item, this._evaluationList.Select(i => i.Value).ToList());
			this._evaluationAdapter.SetDropDownViewResource(Resource.Layout.spinner_dropdown_item);
			if (this._sp_evaluation != null)
			{
				this._sp_evaluation.Adapter = this._evaluationAdapter;
			}
		}

		private ResultStatus GetEvaluationSpinnerValue()
		{
			int position = (int)this._sp_evaluation.SelectedItemId;
			return this._evaluationList[position].Key;
		}

		private void SetEvaluationSpinnerValue(ResultStatus status)
		{
			int position = this._evaluationList.FindIndex(s => s.Key == status);
			// An unlisted status falls back to index 0, which is Auto.
			this._sp_evaluation?.SetSelection((position >= 0) ? position : 0);
		}

		/// <summary>
		/// Copies the whole record into the form, then re-evaluates for the result part. Setting
		/// spinner selections can raise `ItemSelected`, which writes the same values back into the
		/// record.
		/// </summary>
		private void UpdateUiElements()
		{
			this._et_cardNumber.Text = this._entryRecord.CardNumber;
			this._et_firstName.Text = this._entryRecord.FirstName;
			this._et_familyName.Text = this._entryRecord.FamilyName;
			this._et_club.Text = this._entryRecord.PersonalData.Organisation;
			this._et_city.Text = this._entryRecord.PersonalData.City;
			this._et_yearOfBirth.Text = this._entryRecord.PersonalData.YearOfBirth;
			this._et_memberId.Text = this._entryRecord.PersonalData.MemberId;

			this.SetClassSpinnerValue(EventManager.Classes.GetClassName(this._entryRecord.ClassId));
			this.SetSexSpinnerValue(this._entryRecord.PersonalData.Sex);
			this.SetEvaluationSpinnerValue(this._entryRecord.ResultData.ResultStatusOverride);
			this.UpdateResultUiElements();
		}

		private void UpdateResultUiElements()
		{
			// Evaluation runs first so the result string reflects the current class and overrides.
			// The card field is disabled whenever the record locks its card number.
			EventManager.Evaluation.EvaluateIndividualResult(this._entryRecord);
			this._et_cardNumber.Enabled = !this._entryRecord.ResultData.CardNumberIsLocked;
			this._et_result.Text = EventManager.Results.GetResultString(this._entryRecord);
			this._et_startTime.Text = TimeHelper.GetTimeString(this._entryRecord.ResultData.StartTimeOverride, false);
			this._et_finishTime.Text = TimeHelper.GetTimeString(this._entryRecord.ResultData.FinishTimeOverride, false);
		}

		/// <summary>
		/// Keeps a card number already entered or read and overwrites the other personal fields. It
		/// stores the competitor record id so a later save updates that competitor instead of
		/// inserting a new one. The class is not changed.
		/// </summary>
		private void LoadCompetitorFromStaticDatabase(CompetitorRecord record)
		{
			if (this._et_cardNumber.Text == string.Empty)
			{
				this._et_cardNumber.Text = record.CardNumber;
			}
			this._et_firstName.Text = record.FirstName;
			this._et_familyName.Text = record.FamilyName;
			this._et_club.Text = record.PersonalData.Organisation;
			this._et_city.Text = record.PersonalData.City;
			this._et_yearOfBirth.Text = record.PersonalData.YearOfBirth;
			this._et_memberId.Text = record.PersonalData.MemberId;

			this._entryRecord.PersonalData.CompetitorRecordId = record.Id;
			this.SetSexSpinnerValue(record.PersonalData.Sex);
		}

		/// <summary>
		/// Resets all fields in the form fields to a defined state.
		/// </summary>
		private void ResetUi()
		{
			this._et_cardNumber.Text = "";
			this._et_firstName.Text = "";
			this._et_familyName.Text = "";
			this._et_club.Text = "";
			this._et_yearOfBirth.Text = "";
			this.SetClassSpinnerValue(Class.UNASSIGNED_CLASS_NAME);
			// Also hides the override section, which only edit mode and card-data mode show.
			this._ll_sectionOverride.Visibility = ViewStates.Gone;
		}

		/// <summary>
		/// Saves the _entryRecord, reads the data from the form fields first and also updates the competitor database entry if necessary.
		/// </summary>
		private bool SaveCompetitorData()
		{
			// The form is read first, so competitor-database syncing sees the entered values. That
			// sync may set the competitor record id before the entry itself is written, so the
			// link is saved with it.
			this.ReadCompetitorDataFromForm();
			this.UpdateCompetitorDatabaseIfNecessary(this._entryRecord);

			if (!this._isNewEntryRecord)
			{
				// When the class changed, the record is re-evaluated and both the old and new
				// class result lists are refreshed. Otherwise only the current class list is
				// refreshed.
				if (this._oldClassId != this._entryRecord.ClassId)
				{
					EventManager.Evaluation.EvaluateIndividualResult(this._entryRecord);
					if (EventDatabase.UpdateEntryRecord(this._entryRecord))
					{
						EventManager.Results.UpdateResultList(this._oldClassId);
						EventManager.Results.UpdateResultList(this._entryRecord.ClassId);
						return true;
					}
				}
				else if (EventDatabase.UpdateEntryRecord(this._entryRecord))
				{
					EventManager.Results.UpdateResultList(this._entryRecord.ClassId);
					return true;
				}
			}
			else
			{
				// New entries take the evaluation override from the spinner and are evaluated
				// before insertion.
				this.ReadManualEvaluationFromForm();
				EventManager.Evaluation.EvaluateIndividualResult(this._entryRecord);

				if (EventDatabase.InsertEntryRecord(this._entryRecord))
				{
					EventManager.Results.UpdateResultList(this._entryRecord.ClassId);
					return true;
				}
			}

			// Reached when the insert or update reports failure; the caller then keeps the
			// activity open.
			return false;
		}

		private void ReadManualEvaluationFromForm()
		{
			// Besides storing the override, re-evaluates and refreshes the shown result via
			// `UpdateResultUiElements`.
			this._entryRecord.ResultData.ResultStatusOverride = this.GetEvaluationSpinnerValue();
			this.UpdateResultUiElements();
		}

		/// <summary>
		/// Reads the competitors data from form fields and overwrite the _entryRecord with the input made in the
		/// form fields.
		/// </summary>
		private void ReadCompetitorDataFromForm()
		{
			this._entryRecord.CardNumber = this._et_cardNumber.Text;
			this._entryRecord.FirstName = this._et_firstName.Text;
			this._entryRecord.FamilyName = this._et_familyName.Text;
			this._entryRecord.ClassId = this.GetClassSpinnerValue();

			this._entryRecord.PersonalData.Organisation = this._et_club.Text;
			this._entryRecord.PersonalData.City = this._et_city.Text;
			this._entryRecord.PersonalData.YearOfBirth = this._et_yearOfBirth.Text;
			this._entryRecord.PersonalData.Sex = this.GetSexSpinnerValue();
			this._entryRecord.PersonalData.MemberId = this._et_memberId.Text;

			// Entries saved from this form are always single entries.
			this._entryRecord.Type = EntryRecord.EntryRecordType.Single;
		}

		private void CloseCompetitorActivity()
		{
			// Returns the saved record's id so the caller can locate the entry.
			Intent resultIntent = new Intent();
			resultIntent.PutExtra("EntryRecordId", this._entryRecord.Id.ToByteArray());
			resultIntent.SetFlags(ActivityFlags.SingleTop);
			this.SetResult(Result.Ok, resultIntent);

			// Close the keyboard if it was open
			if (this.CurrentFocus != null)
			{
				InputMethodManager imm = (InputMethodManager)GetSystemService(Context.InputMethodService);
				imm.HideSoftInputFromWindow(this.CurrentFocus.WindowToken, HideSoftInputFlags.NotAlways);
			}
			// Card communication is reset before finishing so detect-only mode does not outlive
			// the form.
			ChangeCommunicationOperatingModeToNone();

			this.Finish();
		}

		private void ClearInputErrors()
		{
			this._til_cardNumber.Error = null;
			this._til_firstName.Error = null;
			this._til_familyName.Error = null;
			this._til_club.Error = null;
			this._til_yearOfBirth.Error = null;
			this._til_startTime.Error = null;
			this._til_finishTime.Error = null;
		}

		/// <summary>
		/// Validates the cardnumber. Also checks if the cardnumber is already in use by another competitor.
		/// </summary>
		/// <returns>true, if the cardnumber is valid.</returns>
		private bool ValidateCardNumber()
		{
			// Cardnumber set?
			if (string.IsNullOrEmpty(this._et_cardNumber.Text) || !this._regexSICard.IsMatch(this._et_cardNumber.Text))
			{
				this._til_cardNumber.Error = Resources.GetString(Resource.String.act_aec_errorValidationCardNumberInvalid);
				this._et_cardNumber.RequestFocus();
				return false;
			}

			string cardNumber = this._et_cardNumber.Text;

			// Check if it is the special zero value for battery break
			if (cardNumber == "0")
			{
				return true;
			}

			// Check if it is unchanged
			if (!this._isNewEntryRecord && cardNumber == this._entryRecord.CardNumber)
			{
				if (this._entryRecord.ResultData.HasResultData || !this._hadResultDataOnLoad)
				{
					this._til_cardNumber.ErrorEnabled = false;
					return true;
				}
			}

			// Check if card number is already in use
			if (this.CheckIfCardIsInUse(this._entryRecord.Id, cardNumber))
			{
				this._til_cardNumber.Error = Resources.GetString(Resource.String.act_aec_errorValidationCardAlreadyUsed);
				this._et_cardNumber.RequestFocus();
				return false;
			}

			// Everything is fine
			this._til_cardNumber.ErrorEnabled = false;
			return true;
		}

		private bool CheckIfCardIsInUse(Guid entryRecordId, string cardNumber)
		{
			// Other entries of this event with the same card, excluding this record itself.
			List<EntryRecord> records = EventDatabase.GetEntryRecordsByCardNumber(EventManager.EventId, cardNumber);
			records = records.Where(r => r.Id != entryRecordId).ToList();
			if (records.Count > 0)
			{
				// Without card reuse, any other holder blocks the number. With reuse, only another
				// holder without result data blocks it, e.g. two other holders that both already
				// have results leave the card free.
				if (EventManager.EventRecord.EventSettings.AllowCardReuse == false)
				{
					return true; // Used, but no rental cards allowed
				}
				foreach (EntryRecord record in records)
				{
					if (record.Id != entryRecordId && record.ResultData.HasResultData == false)
					{
						return true; // Card is still unused, can't accept double
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Validates the first name.
		/// </summary>
		/// <returns>true, if the first name is valid.</returns>
		private bool ValidateFirstName()
		{
			// Whitespace-only names are rejected as well as empty ones.
			if (string.IsNullOrEmpty(this._et_firstName.Text) || this._et_firstName.Text.Trim() == string.Empty)
			{
				this._til_firstName.Error = Resources.GetString(Resource.String.act_aec_errorValidationFirstName);
				this._et_firstName.RequestFocus();
				return false;
			}
			this._til_firstName.ErrorEnabled = false;
			return true;
		}

		/// <summary>
		/// Validates the family name.
		/// </summary>
		/// <returns>true, if the family name is valid.</returns>
		private bool ValidateFamilyName()
		{
			// Only an empty family name is rejected; whitespace passes.
			if (string.IsNullOrEmpty(this._et_familyName.Text))
			{
				this._til_familyName.Error = Resources.GetString(Resource.String.act_aec_errorValidationFamilyName);
				this._et_familyName.RequestFocus();
				return false;
			}
			this._til_familyName.ErrorEnabled = false;
			return true;
		}

		/// <summary>
		/// Validates the club.
		/// </summary>
		/// <returns>true, if the club is valid.</returns>
		private bool ValidateClub()
		{
			// Only an empty club is rejected; whitespace passes.
			if (string.IsNullOrEmpty(this._et_club.Text))
			{
				this._til_club.Error = Resources.GetString(Resource.String.act_aec_errorValidationClub);
				this._et_club.RequestFocus();
				return false;
			}
			this._til_club.ErrorEnabled = false;
			return true;
		}

		/// <summary>
		/// Validates the year of birth.
		/// </summary>
		/// <returns>true, if the year of birth is valid.</returns>
		private bool ValidateYearOfBirth()
		{
			// An empty year of birth is accepted; only a filled field must match the year pattern.
			if (!string.IsNullOrEmpty(this._et_yearOfBirth.Text) && !this._regexYearOfBirth.IsMatch(this._et_yearOfBirth.Text))
			{
				this._til_yearOfBirth.Error = Resources.GetString(Resource.String.act_aec_errorValidationYearOfBirth);
				this._et_yearOfBirth.RequestFocus();
				return false;
			}
			this._til_yearOfBirth.ErrorEnabled = false;
			return true;
		}

		private void UpdateCompetitorDatabaseIfNecessary(EntryRecord entryRecord)
		{
			// With the competitor database in use, an unlinked entry is inserted if adding is
			// enabled, and a linked one is updated if updating is enabled. Which branch runs
			// depends on the link in `_entryRecord`, the same object `SaveCompetitorData` passes
			// in.
			if (EventManager.EventRecord.EventSettings.UseCompetitorDatabase)
			{
				if (this._entryRecord.PersonalData.IsLinkedWithCompetitorRecord == false)
				{
					if (EventManager.EventRecord.EventSettings.AddEntriesToCompetitorDatabase)
					{
						this.InsertNewEntryToCompetitorDatabase(entryRecord);
					}
				}
				else if (EventManager.EventRecord.EventSettings.UpdateEntriesInCompetitorDatabase)
				{
					this.UpdateEntryInCompetitorDatabase(entryRecord);
				}
			}
		}

		private void InsertNewEntryToCompetitorDatabase(EntryRecord entryRecord)
		{
			// A match on first and family name plus identical year of birth, organisation and card
			// number counts as a duplicate. A duplicate inserts nothing and links nothing.
			List<CompetitorRecord> records = StaticDatabase.GetCompetitorRecordsByName(EventManager.EventRecord.EventSettings.CompetitorDatabaseId, entryRecord.FirstName, entryRecord.FamilyName);
			if (records.Count > 0)
			{
				foreach (CompetitorRecord record in records)
				{
					if (record.PersonalData.YearOfBirth == entryRecord.PersonalData.YearOfBirth && record.PersonalData.Organisation == entryRecord.PersonalData.Organisation && record.CardNumber == entryRecord.CardNumber)
					{
						return; // Duplicate...
					}
				}
			}

			CompetitorRecord competitorRecord = new CompetitorRecord()
			{
				CompetitorDatabaseId = EventManager.EventRecord.EventSettings.CompetitorDatabaseId,
				CardNumber = (StaticDatabase.IsRentalCard(entryRecord.CardNumber) || entryRecord.CardNumber == "0") ? string.Empty : entryRecord.CardNumber,
				FirstName = entryRecord.FirstName,
				FamilyName = entryRecord.FamilyName,
				PersonalData = new CompetitorPersonalData(entryRecord.PersonalData)
			};

			StaticDatabase.InsertCompetitorRecord(competitorRecord, true);
			// Links the entry to the new competitor so later saves take the update path.
			entryRecord.PersonalData.CompetitorRecordId = competitorRecord.Id;
		}

		private void UpdateEntryInCompetitorDatabase(EntryRecord entryRecord)
		{
			CompetitorRecord competitorRecord = StaticDatabase.GetCompetitorRecord(this._entryRecord.PersonalData.CompetitorRecordId);
			// Nothing is updated when the linked competitor is gone or belongs to another
			// competitor database than the event's.
			if (competitorRecord == null || competitorRecord.CompetitorDatabaseId != EventManager.EventRecord.EventSettings.CompetitorDatabaseId)
			{
				return;
			}

			bool recordUpdateNecessary = false;

			// The card number is copied only when it is a personal card, not a rental card or "0".
			if (competitorRecord.CardNumber != entryRecord.CardNumber && StaticDatabase.IsRentalCard(entryRecord.CardNumber) == false && entryRecord.CardNumber != "0")
			{
				competitorRecord.CardNumber = entryRecord.CardNumber;
				recordUpdateNecessary = true;
			}

			if (competitorRecord.FirstName != entryRecord.FirstName)
			{
				competitorRecord.FirstName = entryRecord.FirstName;
				recordUpdateNecessary = true;
			}

			if (competitorRecord.FamilyName != entryRecord.FamilyName)
			{
				competitorRecord.FamilyName = entryRecord.FamilyName;
				recordUpdateNecessary = true;
			}

			if (competitorRecord.PersonalData.Organisation != entryRecord.PersonalData.Organisation)
			{
				competitorRecord.PersonalData.Organisation = entryRecord.PersonalData.Organisation;
				recordUpdateNecessary = true;
			}

			if (competitorRecord.PersonalData.City != entryRecord.PersonalData.City)
			{
				competitorRecord.PersonalData.City = entryRecord.PersonalData.City;
				recordUpdateNecessary = true;
			}

			if (competitorRecord.PersonalData.YearOfBirth != entryRecord.PersonalData.YearOfBirth)
			{
				competitorRecord.PersonalData.YearOfBirth = entryRecord.PersonalData.YearOfBirth;
				recordUpdateNecessary = true;
			}

			if (competitorRecord.PersonalData.Sex != entryRecord.PersonalData.Sex)
			{
				competitorRecord.PersonalData.Sex = entryRecord.PersonalData.Sex;
				recordUpdateNecessary = true;
			}

			if (competitorRecord.PersonalData.MemberId != entryRecord.PersonalData.MemberId)
			{
				competitorRecord.PersonalData.MemberId = entryRecord.PersonalData.MemberId;
				recordUpdateNecessary = true;
			}

			// All changed fields are gathered first so the competitor is written at most once.
			if (recordUpdateNecessary)
			{
				StaticDatabase.UpdateCompetitorRecord(competitorRecord, true);
			}
		}

		private void AfterBoundToBackgroundService()
		{
			// Waits for a valid communication configuration. It then enters detect mode only when
			// the record's card number is not locked.
			this.AfterBoundWaitForValidConfigurationEstablishedAndExecuteInQueue(() => {
				if (!this._entryRecord.ResultData.CardNumberIsLocked)
				{
					this.ChangeCommunicationOperatingModeToDetectOnly();
				}
			});
		}

		private void BeforeUnboundFromBackgroundService()
		{
			this.ChangeCommunicationOperatingModeToNone();
		}

		private void ChangeCommunicationOperatingModeToDetectOnly()
		{
			// Does nothing unless bound with a valid configuration.
			if (!this.CheckIfBound() || !this._backgroundServiceHelper.BackgroundService.CommunicationExtension.GetHasOneValidConfiguration())
			{
				return;
			}
			this._operatingModeSetToNone = false;
			// Removing before adding keeps a single subscription even when this runs repeatedly.
			this._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardIn_DetectMode -= this.CommunicationExtension_SiCardIn_DetectMode;
			this._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardIn_DetectMode += this.CommunicationExtension_SiCardIn_DetectMode;
			this._backgroundServiceHelper.BackgroundService.CommunicationExtension.SetModeDetectOnly();
		}

		private void ChangeCommunicationOperatingModeToNone()
		{
			if (!this.CheckIfBound() || !this._backgroundServiceHelper.BackgroundService.CommunicationExtension.GetHasOneValidConfiguration())
			{
				return;
			}
			// Already switched to none since the last detect-only switch, so the unsubscribe and
			// mode change are skipped.
			if (this._operatingModeSetToNone)
			{
				return;
			}
			this._operatingModeSetToNone = true;
			this._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardIn_DetectMode -= this.CommunicationExtension_SiCardIn_DetectMode;
			this._backgroundServiceHelper.BackgroundService.CommunicationExtension.SetModeNone();
		}

		private void CommunicationExtension_SiCardIn_DetectMode(object sender, SiCardEventArgs e)
		{
			// The card event is raised by the communication extension; the work runs on the UI
			// thread because it reads and changes views.
			this.RunOnUiThread(() => {
				this.ReplaceCardNumberIfAllowedAndIfUserConfirms(e.Card.Siid);
			});
		}

		private void ReplaceCardNumberIfAllowedAndIfUserConfirms(string cardNumber)
		{
			// Ignores locked card numbers and a card matching the field. An empty field is filled
			// silently. A different number asks the user first, with extra options text for new
			// entries; Yes changes only the field, and the record is updated on save.
			if (this._entryRecord.ResultData.CardNumberIsLocked || this._et_cardNumber.Text == cardNumber)
			{
				return;
			}
			if (this._et_cardNumber.Text == string.Empty)
			{
				this._et_cardNumber.Text = cardNumber;
				return;
			}

			string message = string.Format(Resources.GetString(Resource.String.act_aec_cancelEntryBecauseOfCardMismatch), this._et_cardNumber.Text, cardNumber);
			if (this._isNewEntryRecord)
			{
				message += "\n\n" + Resources.GetString(Resource.String.act_aec_multiCardOptions);
			}

			this.ShowYesNoDialog(message, Resources.GetString(Resource.String.act_aec_overwriteCardNumberTitle), () => {
				this._et_cardNumber.Text = cardNumber;
			});
		}
	}
}
