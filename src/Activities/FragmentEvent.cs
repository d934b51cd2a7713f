/*
 * Shows and edits the settings of the current event in EventManager.EventRecord, and keeps them in
 * step with the local EventDatabase and, for linked events, with the remote center reached through
 * SportidentCenter. OnCreateViewParent binds the views and handlers, then fills the form in three
 * steps: UpdateFormFields copies the record into the widgets, UpdateCompetitorDatabaseList fills
 * the spinner, and UpdateUiState sets visibility and enabled states. Each edit goes through a Set
 * method. It writes the record, sends it to the center when the event is linked, puts both widget
 * and record back on a null response, and saves locally. Database change events refresh the form
 * on the UI thread, while resume and linking run their center calls on background threads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Android.App;
using Android.OS;
using Android.Text;
using Android.Text.Method;
using Android.Views;
using Android.Widget;
using MiniReader.Adapters;
using MiniReader.Application;
using MiniReader.Application.Event;
using MiniReader.Entities.Event;
using MiniReader.Helpers;

namespace MiniReader.Activities {
    public class FragmentEvent : FragmentBaseClass<AEventSetup> {
        /// <summary>
        /// Log tag passed to Logger calls from this fragment.
        /// </summary>
        private readonly string                       TAG = "FragmentEvent";
        private          ImageView                    _imgCloudStatus;
        private          TextView                     _tvTitle;
        private          TextView                     _tvSubTitle;
        private          LinearLayout                 _llInfoBox;
        private          EditText                     _et_eventName;
        private          EditText                     _et_eventStartDate;
        private          EditText                     _et_eventEndDate;
        private          Switch                       _sw_readPersonalData;
        private          Switch                       _sw_askForPersonalData;
        private          Switch                       _sw_autoGenerateCourses;
        private          Switch                       _sw_autoAssignCourses;
        private          Switch                       _sw_readoutSameSICard;
        /// <summary>
        /// Records backing the spinner. Spinner position p greater than 1 maps to index p - 2 of
        /// this list, because positions 0 and 1 hold the two fixed entries.
        /// </summary>
        private          List<CompetitorDatabaseRecord> _competitorDatabaseRecordsList;
        private          Spinner                      _sp_selectCompetitorDatabase;
        private          ArrayAdapter                 _competitorDatabaseAdapter;
        private          Button                       _btn_manageCompetitorDatabases;
        private          TextView                     _tv_competitorDatabaseNotes;
        private          Switch                       _sw_addEntriesToCompetitorDatabase;
        private          Switch                       _sw_updateEntriesInCompetitorDatabase;
        private          Switch                       _sw_isPublic;
        private          Switch                       _sw_publishResults;
        private          Switch                       _sw_publishCourses;
        private          Button                       _btn_linkWithCenter;
        private          TextView                     _tv_sportidentCenterNote;
        private          TextView                     _tv_activeSubscriptionRequired;
        private          Button                       _btn_manageEvent;
        /// <summary>
        /// Set by UpdateFormFields while it assigns widget values. Only the three publication
        /// switch handlers read it; the other switch handlers instead skip the write when the
        /// widget already matches the stored value.
        /// </summary>
        private          bool                         _ignoreChangeEvent;

        /// <summary>
        /// Layout inflated by the base class before OnCreateViewParent receives the fragment view.
        /// </summary>
        protected override int Layout => Resource.Layout.fragment_event;

        /// <summary>
        /// Public events that B1_Click and B2_Click raise with the original sender and arguments.
        /// </summary>
        public event EventHandler<System.EventArgs> B1Click;
        public event EventHandler<System.EventArgs> B2Click;

        /// <summary>
        /// Binds every widget and handler, then fills the form. UpdateFormFields,
        /// UpdateCompetitorDatabaseList and UpdateUiState run last, because each needs all the
        /// views and the adapter assigned above.
        /// </summary>
        protected override void OnCreateViewParent(View fragment) {
            Logger.Debug(TAG, "OnCreateViewParent", "Begin");
            _imgCloudStatus = fragment.FindViewById<ImageView>(Resource.Id.imgCloudStatus);
            _imgCloudStatus.Visibility = ViewStates.Visible;
            _tvTitle    = fragment.FindViewById<TextView>(Resource.Id.tvTitle);
            _tvSubTitle = fragment.FindViewById<TextView>(Resource.Id.tvSubTitle);
            LoadTitleText();
            LoadSubtitleText();
            // Subscribes to the static database and competitor database events. OnDestroyParent
            // removes these subscriptions again.
            SubscribeToDatabaseEventChanged();
            _llInfoBox = fragment.FindViewById<LinearLayout>(Resource.Id.llInfoBox);
            // The cast requires the info box to sit in a RelativeLayout. The LeftOf rule keeps the
            // box from overlapping the cloud status icon made visible above.
            var linfoLayoutParams = (RelativeLayout.LayoutParams)_llInfoBox.LayoutParameters;
            linfoLayoutParams.AddRule(LayoutRules.LeftOf, _imgCloudStatus.Id);
            _et_eventName = fragment.FindViewById<EditText>(Resource.Id.et_eventName);
            _et_eventName.Click += _et_eventName_Click;
            _et_eventStartDate = fragment.FindViewById<EditText>(Resource.Id.et_eventStartDate);
            _et_eventStartDate.Click += _et_eventStartDate_Click;
            _et_eventEndDate = fragment.FindViewById<EditText>(Resource.Id.et_eventEndDate);
            _et_eventEndDate.Click                += _et_eventEndDate_Click;

            _sw_readPersonalData = fragment.FindViewById<Switch>(Resource.Id.sw_readPersonalData);
            // Each switch removes its handler before adding it, so binding the views a second time
            // on the same fragment instance still leaves exactly one subscription.
            _sw_readPersonalData.CheckedChange -= _sw_readPersonalData_CheckedChange;
            _sw_readPersonalData.CheckedChange += _sw_readPersonalData_CheckedChange;
            _sw_askForPersonalData             =  fragment.FindViewById<Switch>(Resource.Id.sw_askForPersonalData);
            _sw_askForPersonalData.CheckedChange -= _sw_askForPersonalData_CheckedChange;
            _sw_askForPersonalData.CheckedChange += _sw_askForPersonalData_CheckedChange;
            _sw_autoGenerateCourses              =  fragment.FindViewById<Switch>(Resource.Id.sw_autoGenerateCourses);
            _sw_autoGenerateCourses.CheckedChange -= _sw_autoGenerateCourses_CheckedChange;
            _sw_autoGenerateCourses.CheckedChange += _sw_autoGenerateCourses_CheckedChange;
            _sw_autoAssignCourses                 =  fragment.FindViewById<Switch>(Resource.Id.sw_autoAssignCourses);
            _sw_autoAssignCourses.CheckedChange -= _sw_autoAssignCourses_CheckedChange;
            _sw_autoAssignCourses.CheckedChange += _sw_autoAssignCourses_CheckedChange;
            _sw_readoutSameSICard               =  fragment.FindViewById<Switch>(Resource.Id.sw_readoutSameSICard);
            _sw_readoutSameSICard.CheckedChange -= _sw_readoutSameSICard_CheckedChange;
            _sw_readoutSameSICard.CheckedChange += _sw_readoutSameSICard_CheckedChange;
            _sp_selectCompetitorDatabase        =  fragment.FindViewById<Spinner>(Resource.Id.sp_selectCompetitorDatabase);
            _sp_selectCompetitorDatabase.Touch  -= _sp_selectCompetitorDatabase_Touch;
            _sp_selectCompetitorDatabase.Touch  += _sp_selectCompetitorDatabase_Touch;
            _sp_selectCompetitorDatabase.ItemSelected -= _sp_selectCompetitorDatabase_ItemSelected;
            _sp_selectCompetitorDatabase.ItemSelected += _sp_selectCompetitorDatabase_ItemSelected;
            // The adapter starts with an empty list; UpdateCompetitorDatabaseList clears it and
            // adds the fixed entries and record names.
            _competitorDatabaseAdapter = new ArrayAdapterWithHintItem(fragment.Context, Resource.Layout.list_item_subtitle, new List<string>());
            _competitorDatabaseAdapter.SetDropDownViewResource(Resource.Layout.list_item_subtitle_dropdown);
            _sp_selectCompetitorDatabase.Adapter = _competitorDatabaseAdapter;
            _btn_manageCompetitorDatabases       = fragment.FindViewById<Button>(Resource.Id.btn_manageCompetitorDatabases);
            // Opens the competitor database management screen with the hosting activity. Enabled
            // only when UpdateUiState finds the user may use competitor databases.
            _btn_manageCompetitorDatabases.Click += (sender, e) => {
                ASportidentCenter.ShowManageCompetitorDb(Parent);
            };
            _tv_competitorDatabaseNotes = fragment.FindViewById<TextView>(Resource.Id.tv_competitorDatabaseNotes);
            _sw_addEntriesToCompetitorDatabase = fragment.FindViewById<Switch>(Resource.Id.sw_addEntriesToCompetitorDatabase);
            _sw_addEntriesToCompetitorDatabase.CheckedChange -= _sw_addEntriesToCompetitorDatabase_CheckedChange;
            _sw_addEntriesToCompetitorDatabase.CheckedChange += _sw_addEntriesToCompetitorDatabase_CheckedChange;
            _sw_updateEntriesInCompetitorDatabase = fragment.FindViewById<Switch>(Resource.Id.sw_updateEntriesInCompetitorDatabase);
            _sw_updateEntriesInCompetitorDatabase.CheckedChange -= _sw_updateEntriesInCompetitorDatabase_CheckedChange;
            _sw_updateEntriesInCompetitorDatabase.CheckedChange += _sw_updateEntriesInCompetitorDatabase_CheckedChange;
            // These two switches are made visible only when testing is enabled; otherwise they
            // keep the visibility set by the layout.
            if (AppManager.Settings.TestingEnabled) {
                _sw_addEntriesToCompetitorDatabase.Visibility = ViewStates.Visible;
                _sw_updateEntriesInCompetitorDatabase.Visibility = ViewStates.Visible;
            }
            _sw_isPublic               =  fragment.FindViewById<Switch>(Resource.Id.sw_isPublic);
            _sw_isPublic.CheckedChange -= _sw_isPublic_CheckedChange;
            _sw_isPublic.CheckedChange += _sw_isPublic_CheckedChange;
            _sw_publishResults               = fragment.FindViewById<Switch>(Resource.Id.sw_publishResults);
            _sw_publishResults.CheckedChange -= _sw_publishResults_CheckedChange;
            _sw_publishResults.CheckedChange += _sw_publishResults_CheckedChange;
            _sw_publishCourses               =  fragment.FindViewById<Switch>(Resource.Id.sw_publishCourses);
            _sw_publishCourses.CheckedChange -= _sw_publishCourses_CheckedChange;
            _sw_publishCourses.CheckedChange += _sw_publishCourses_CheckedChange;
            _tv_sportidentCenterNote = fragment.FindViewById<TextView>(Resource.Id.tv_sportidentCenterNote);
            _btn_linkWithCenter = fragment.FindViewById<Button>(Resource.Id.btn_linkWithCenter);
            _btn_linkWithCenter.Click += _btn_linkWithCenter_Click;
            _btn_manageEvent = fragment.FindViewById<Button>(Resource.Id.btn_manageEvent);
            _btn_manageEvent.Click += _btn_manageEvent_Click;
            _tv_activeSubscriptionRequired = fragment.FindViewById<TextView>(Resource.Id.tv_activeSubscriptionRequired);
            UpdateFormFields();
            UpdateCompetitorDatabaseList();
            UpdateUiState();
        }

        /// <summary>
        /// Maps the selected spinner position back to CompetitorDatabaseId, treating SelectedItemId
        /// as the position. Position 1 clears the id to Guid.Empty; higher positions take the
        /// record at position - 2. For example, position 4 selects list index 2. The record is
        /// saved only when the id really changes, so the SetSelection call in
        /// UpdateCompetitorDatabaseList, which restores the stored choice, causes no extra write.
        /// </summary>
        private void _sp_selectCompetitorDatabase_ItemSelected(object sender , AdapterView.ItemSelectedEventArgs e) {
            try {
                if (_sp_selectCompetitorDatabase.SelectedItemId == 1) {
                    if (EventManager.EventRecord.EventSettings.CompetitorDatabaseId != System.Guid.Empty) {
                        EventManager.EventRecord.EventSettings.CompetitorDatabaseId = System.Guid.Empty;
                        EventDatabase.UpdateEventRecord(EventManager.EventRecord, EventDatabase.EventRecordUpdateType.EventSettings);
                    }
                }
                else {
                    CompetitorDatabaseRecord record = _competitorDatabaseRecordsList[(int)_sp_selectCompetitorDatabase.SelectedItemId - 2];
                    if (EventManager.EventRecord.EventSettings.CompetitorDatabaseId != record.Id) {
                        EventManager.EventRecord.EventSettings.CompetitorDatabaseId = record.Id;
                        EventDatabase.UpdateEventRecord(EventManager.EventRecord, EventDatabase.EventRecordUpdateType.EventSettings);
                    }
                }
            }
            catch (System.Exception ex) {
                Logger.Error(TAG, "_sp_selectCompetitorDatabase_ItemSelected", ex);
            }
        }

        private void _sp_selectCompetitorDatabase_Touch(object sender, View.TouchEventArgs e) {
            // Opens the spinner drop-down on each touch by simulating a click.
            this._sp_selectCompetitorDatabase.PerformClick();
        }

        /// <summary>
        /// Copies the record into the widgets with _ignoreChangeEvent raised. Assigning Checked
        /// raises CheckedChange only when the state actually flips, and the flag keeps the
        /// publication setters from acting on these programmatic changes. The flag is cleared at
        /// the end, so this method must not exit early.
        /// </summary>
        private void UpdateFormFields() {
            _ignoreChangeEvent                                  = true;
            _et_eventName.Text                                  = EventManager.EventRecord.Name;
            // Dates are shown in invariant yyyy-MM-dd form, the same format the Set date methods
            // and date click handlers parse back.
            _et_eventStartDate.Text                             = EventManager.EventRecord.StartDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            _et_eventEndDate.Text                               = EventManager.EventRecord.EndDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            _sw_readPersonalData.Checked                        = EventManager.EventRecord.EventSettings.ReadPersonalDataFromCard;
            _sw_askForPersonalData.Checked                      = EventManager.EventRecord.EventSettings.AskForPersonalData;
            _sw_readoutSameSICard.Checked                       = EventManager.EventRecord.EventSettings.AllowCardReuse;
            _sw_autoGenerateCourses.Checked                     = EventManager.EventRecord.EventSettings.AutoGenerateCourses;
            _sw_autoAssignCourses.Checked                       = EventManager.EventRecord.EventSettings.AutoAssignClasses;
            _sw_isPublic.Checked                                = EventManager.EventRecord.EventSettings.IsPublic;
            _sw_publishResults.Checked                          = EventManager.EventRecord.EventSettings.PublishResults;
            _sw_publishCourses.Checked                          = EventManager.EventRecord.EventSettings.PublishCourses;
            _sw_addEntriesToCompetitorDatabase.Checked          = EventManager.EventRecord.EventSettings.AddEntriesToCompetitorDatabase;
            _sw_updateEntriesInCompetitorDatabase.Checked       = EventManager.EventRecord.EventSettings.UpdateEntriesInCompetitorDatabase;
            _ignoreChangeEvent = false;
        }

        /// <summary>
        /// Rebuilds the spinner from StaticDatabase. Position 0 holds the self-managed entry,
        /// position 1 the "none" entry, and each record follows at its list index plus 2. It then
        /// selects the entry matching the stored CompetitorDatabaseId.
        /// </summary>
        private void UpdateCompetitorDatabaseList() {
            _competitorDatabaseRecordsList = StaticDatabase.GetAllCompetitorDatabaseRecords();
            _competitorDatabaseAdapter.Clear();
            _competitorDatabaseAdapter.Add(Resources.GetString(Resource.String.CompetitorDatabaseSelfManaged));
            _competitorDatabaseAdapter.Add(Resources.GetString(Resource.String.CompetitorDatabaseNone));
            foreach (CompetitorDatabaseRecord record in _competitorDatabaseRecordsList) {
                _competitorDatabaseAdapter.Add(record.Name);
            }
            _sp_selectCompetitorDatabase.Adapter = _competitorDatabaseAdapter;
            int recordIndex = _competitorDatabaseRecordsList.FindIndex(item => item.Id == EventManager.EventRecord.EventSettings.CompetitorDatabaseId);
            // No matching record, including an empty stored id, selects the "none" entry. A match
            // at list index 2 selects position 4.
            if (recordIndex == -1) {
                _sp_selectCompetitorDatabase.SetSelection(1);
            }
            else {
                _sp_selectCompetitorDatabase.SetSelection(recordIndex + 2);
            }
        }

        /// <summary>
        /// Opens a date picker at the date in the start field. If the text does not parse, the
        /// picker opens at today.
        /// </summary>
        private void _et_eventStartDate_Click(object sender, System.EventArgs e) {
            DateTime eventStartDate;
            try {
                eventStartDate = DateTime.ParseExact(_et_eventStartDate.Text, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            catch (System.Exception exception) {
                eventStartDate = DateTime.Now;
            }
            // DatePickerDialog takes a zero-based month, so a stored month of 4 is passed as 3.
            // The finished handler adds the 1 back.
            DatePickerDialog d = new DatePickerDialog(Parent, DatePickerDialog_StartDate_Finished, eventStartDate.Year, (eventStartDate.Month - 1), eventStartDate.Day);
            d.Show();
        }

        /// <summary>
        /// Writes the picked day into the start field in yyyy-MM-dd form, then SetEventStartDate
        /// parses that text back and applies it to the record.
        /// </summary>
        private void DatePickerDialog_StartDate_Finished(object sender, DatePickerDialog.DateSetEventArgs e) {
            DateTime newEventStartDate = new DateTime(e.Year, e.Month + 1, e.DayOfMonth);
            _et_eventStartDate.Text = System.String.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", newEventStartDate);
            SetEventStartDate();
        }

        /// <summary>
        /// Same flow as the start date: parse the end field, fall back to today, and open the
        /// picker with a zero-based month.
        /// </summary>
        private void _et_eventEndDate_Click(object sender, System.EventArgs e) {
            DateTime eventEndDate;
            try {
                eventEndDate = DateTime.ParseExact(_et_eventEndDate.Text, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            catch (System.Exception exception) {
                eventEndDate = DateTime.Now;
            }
            DatePickerDialog d = new DatePickerDialog(Parent, DatePickerDialog_EndDate_Finished, eventEndDate.Year, (eventEndDate.Month - 1), eventEndDate.Day);
            d.Show();
        }

        /// <summary>
        /// Writes the picked day into the end field, and SetEventEndDate applies it to the record.
        /// </summary>
        private void DatePickerDialog_EndDate_Finished(object sender, DatePickerDialog.DateSetEventArgs e) {
            DateTime newEventEndDate = new DateTime(e.Year, e.Month + 1, e.DayOfMonth);
            _et_eventEndDate.Text = System.String.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", newEventEndDate);
            SetEventEndDate();
        }

        /// <summary>
        /// The name field is edited only through the dialog, so a click opens it.
        /// </summary>
        private void _et_eventName_Click(object sender, System.EventArgs e) {
            ShowEventNameDialog();
        }

        /// <summary>
        /// Shows a text input dialog prefilled with the current name. OK copies the input to the
        /// name field and calls SetEventName; Cancel only disposes the builder.
        /// </summary>
        private void ShowEventNameDialog() {
            AlertDialog.Builder dialogBuilder = new AlertDialog.Builder(Parent);
            View    inflated                  = LayoutInflater.Inflate(Resource.Layout.dialog_input, null);
            dialogBuilder.SetView(inflated);
            EditText dialogTextView = inflated.FindViewById<EditText>(Resource.Id._etDialogInput);
            dialogTextView.Text = _et_eventName.Text;
            dialogBuilder.SetPositiveButton(GetString(Resource.String.Ok), delegate(object s, DialogClickEventArgs a) {
                _et_eventName.Text = dialogTextView.Text;
                SetEventName();
                dialogBuilder.Dispose();
            });
            dialogBuilder.SetNegativeButton(GetString(Resource.String.Cancel), delegate(object s, DialogClickEventArgs a) {
                dialogBuilder.Dispose();
            });
            dialogBuilder.SetCancelable(true);
            AlertDialog dialog = dialogBuilder.Create();
            // Forces the soft keyboard to show so the user can type at once.
            dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
            dialog.Show();
            // Attached after Show, because the dialog's buttons exist only once it is shown. The
            // OK button starts enabled and is then disabled whenever the trimmed input is empty,
            // and enabled again when it is not.
            dialogTextView.TextChanged += delegate(object s, Android.Text.TextChangedEventArgs a) {
                if (dialogTextView.Text.Trim() != string.Empty) {
                    dialog.GetButton((int)DialogButtonType.Positive).Enabled = true;
                }
                else {
                    dialog.GetButton((int)DialogButtonType.Positive).Enabled = false;
                }
            };
        }

        /// <summary>
        /// Applies the name field to the record. Empty or blank input falls back to the old name,
        /// or, if that is blank too, to the default template filled with today's date in yyyy-MM-dd
        /// form. Unchanged input returns without any write.
        /// </summary>
        private void SetEventName() {
            string oldEventName = EventManager.EventRecord.Name;
            if (_et_eventName.Text.Trim() == string.Empty) {
                if (oldEventName.Trim() != string.Empty) {
                    _et_eventName.Text = oldEventName;
                }
                else {
                    _et_eventName.Text = string.Format(Resources.GetString(Resource.String.EventNameDefaultTemplate), string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", DateTime.Now));
                }
            }
            if (_et_eventName.Text == oldEventName) {
                return;
            }
            EventManager.EventRecord.Name = _et_eventName.Text;
            // For a linked event the center is updated first, without courses. A null response
            // restores the old name in both field and record and shows a toast, and nothing is
            // saved locally.
            if (EventManager.EventRecord.EventSettings.IsLinkedWithCenter) {
                var response = SportidentCenter.Event.UpdateEvent(EventManager.EventRecord, updateCourses: false);
                if (response == null) {
                    _et_eventName.Text         = oldEventName;
                    EventManager.EventRecord.Name = oldEventName;
                    Parent?.ShowToast(Resources.GetString(Resource.String.ErrorCommunicationSportIdentCenter));
                    return;
                }
                // The response is merged into the record before the local save, so the stored copy
                // matches what the center returned.
                EventManager.UpdateEventRecordWithDataFromCenter(response);
                EventDatabase.UpdateEventRecord(EventManager.EventRecord, EventDatabase.EventRecordUpdateType.BaseData);
                LoadTitleText();
            }
            else {
                EventDatabase.UpdateEventRecord(EventManager.EventRecord, EventDatabase.EventRecordUpdateType.BaseData);
                LoadTitleText();
            }
        }

        /// <summary>
        /// Applies the start field and shifts the end date by the same amount, so the event keeps
        /// its length. Example: start day 10 at 00:00 and end day 12 at 23:59:59.999, moved to day
        /// 20, gives an end on day 22 at 23:59:59.999. Text that does not parse is reset to the old
        /// start and then matches it, so nothing changes.
        /// </summary>
        private void SetEventStartDate() {
            var oldEventStartDate = EventManager.EventRecord.StartDate;
            var oldEventEndDate   = EventManager.EventRecord.EndDate;
            DateTime newEventStartDate;
            try {
                newEventStartDate = DateTime.ParseExact(_et_eventStartDate.Text, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            catch (System.Exception ex) {
                newEventStartDate = oldEventStartDate;
                _et_eventStartDate.Text = System.String.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", oldEventStartDate);
            }
            if (newEventStartDate == oldEventStartDate) {
                return;
            }
            EventManager.EventRecord.StartDate = newEventStartDate;
            // DateTime.MinValue marks an unset end. In that case the end is derived from the new
            // start through TimeHelper.GetOneMillisecondBeforeMidnight instead of keeping a
            // length.
            if (oldEventEndDate != DateTime.MinValue) {
                TimeSpan eventLength = oldEventEndDate - oldEventStartDate;
                EventManager.EventRecord.EndDate = newEventStartDate + eventLength;
            }
            else {
                EventManager.EventRecord.EndDate = TimeHelper.GetOneMillisecondBeforeMidnight(newEventStartDate);
            }
            _et_eventEndDate.Text = System.String.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", EventManager.EventRecord.EndDate);
            // The old dates are passed so a failed center update can put both fields and both
            // record dates back.
            UpdateEventRecordAndEventDatesInCenter(oldEventStartDate, oldEventEndDate);
        }

        /// <summary>
        /// Applies the end field, passing the parsed day through
        /// TimeHelper.GetOneMillisecondBeforeMidnight. A parse failure resets the field to the old
        /// end and makes no change.
        /// </summary>
        private void SetEventEndDate() {
            var oldEventStartDate = EventManager.EventRecord.StartDate;
            var oldEventEndDate   = EventManager.EventRecord.EndDate;
            DateTime newEventEndDate;
            try {
                newEventEndDate = DateTime.ParseExact(_et_eventEndDate.Text, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            catch (System.Exception ex) {
                newEventEndDate = oldEventEndDate;
                _et_eventEndDate.Text = System.String.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", oldEventEndDate);
            }
            if (newEventEndDate == oldEventEndDate) {
                return;
            }
            EventManager.EventRecord.EndDate = TimeHelper.GetOneMillisecondBeforeMidnight(newEventEndDate);
            // When the new end falls before the current start, or the start is unset
            // (DateTime.MinValue), the start moves to the end's calendar day so it never comes
            // after the end.
            if (oldEventStartDate > newEventEndDate || oldEventStartDate == DateTime.MinValue) {
                EventManager.EventRecord.StartDate = newEventEndDate.Date;
                _et_eventStartDate.Text                = System.String.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", EventManager.EventRecord.StartDate);
            }
            UpdateEventRecordAndEventDatesInCenter(oldEventStartDate, oldEventEndDate);
        }

        /// <summary>
        /// Sends new dates to the center for a linked event and reverts fields and record on a null
        /// response. An unlinked event instead copies the start date into RaceData.ZeroTime before
        /// the local save.
        /// </summary>
        private void UpdateEventRecordAndEventDatesInCenter(DateTime oldStartDate, DateTime oldEndDate) {
            if (EventManager.EventRecord.EventSettings.IsLinkedWithCenter) {
                var response = SportidentCenter.Event.UpdateEvent(EventManager.EventRecord, updateCourses: false);
                if (response == null) {
                    _et_eventStartDate.Text = System.String.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", oldStartDate);
                    _et_eventEndDate.Text   = System.String.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", oldEndDate);
                    EventManager.EventRecord.StartDate = oldStartDate;
                    EventManager.EventRecord.EndDate   = oldEndDate;
                    Parent?.ShowToast(Resources.GetString(Resource.String.ErrorCommunicationSportIdentCenter));
                    return;
                }
                // Merges the center's response into the record and saves the base data.
                EventManager.UpdateEventRecordWithDataFromCenter(response);
                EventDatabase.UpdateEventRecord(EventManager.EventRecord, EventDatabase.EventRecordUpdateType.BaseData);
            }
            else {
                EventManager.EventRecord.RaceData.ZeroTime = EventManager.EventRecord.StartDate;
                EventDatabase.UpdateEventRecord(EventManager.EventRecord, EventDatabase.EventRecordUpdateType.BaseData);
            }
        }

        protected override void OnCreateParent(Bundle savedInstanceStat) {
        }

        /// <summary>
        /// When signed out, only the UI state is refreshed. When signed in, a background thread
        /// refreshes the linked event from the center and reloads user information if no active
        /// subscription is known. It then marshals UpdateUiState to the UI thread. A separate
        /// thread syncs competitor databases when that setting is on.
        /// </summary>
        protected override void OnResumeParent() {
            if (!SportidentCenter.CurrentUser.SignedIn) {
                UpdateUiState();
                return;
            }
            new Thread(() => {
                if (EventManager.EventRecord.EventSettings.IsLinkedWithCenter) {
                    TryToGetEventDataFromCenter();
                }
                if (!SportidentCenter.CurrentUser.HasActiveSubscription) {
                    SportidentCenter.RetrieveUserInformation();
                }
                TryToRunOnUiThread(() => { this.UpdateUiState(); });
                // The competitor database sync is started only after UpdateUiState has been
                // queued, so the form does not wait for it.
                if (AppManager.Settings.SyncCompetitorDatabases) {
                    new Thread(() => { TryToGetCompetitorDatabasesFromCenter(); }).Start();
                }
            }).Start();
        }

        protected override void OnPauseParent() {
        }

        protected override void OnStopParent() {
        }

        /// <summary>
        /// The -= before += keeps a single subscription on these static events even if this runs
        /// more than once.
        /// </summary>
        private void SubscribeToDatabaseEventChanged() {
            EventDatabase.DatabaseEventRecordChanged -= EventDatabase_DatabaseEventRecordChanged;
            EventDatabase.DatabaseEventRecordChanged += EventDatabase_DatabaseEventRecordChanged;
            CompetitorDatabaseManager.UpdateCompleted -= CompetitorDatabaseManager_UpdateCompleted;
            CompetitorDatabaseManager.UpdateCompleted += CompetitorDatabaseManager_UpdateCompleted;
        }

        /// <summary>
        /// Removes the static event subscriptions so the destroyed fragment is no longer called
        /// back.
        /// </summary>
        protected override void OnDestroyParent() {
            EventDatabase.DatabaseEventRecordChanged -= EventDatabase_DatabaseEventRecordChanged;
            CompetitorDatabaseManager.UpdateCompleted -= CompetitorDatabaseManager_UpdateCompleted;
        }

        /// <summary>
        /// Ignores update types for counters, statistics and last-modified stamps. Any other record
        /// change reloads titles, form fields, the spinner and UI state on the UI thread, since
        /// this event may be raised from another thread.
        /// </summary>
        private void EventDatabase_DatabaseEventRecordChanged(object sender, EventDatabase.EventRecordChangedEventArgs e) {
            if (e.UpdateType == EventDatabase.EventRecordUpdateType.NextEntryRecordIdNumber ||
                e.UpdateType == EventDatabase.EventRecordUpdateType.Statistics ||
                e.UpdateType == EventDatabase.EventRecordUpdateType.LastModifiedDate) {
                return;
            }
            TryToRunOnUiThread(() => {
                LoadTitleText();
                LoadSubtitleText();
                UpdateFormFields();
                UpdateCompetitorDatabaseList();
                UpdateUiState();
            });
        }

        /// <summary>
        /// After a competitor database update, rebuilds the spinner and re-evaluates control states
        /// on the UI thread.
        /// </summary>
        private void CompetitorDatabaseManager_UpdateCompleted(object sender, System.EventArgs e) {
            TryToRunOnUiThread(() => {
                UpdateCompetitorDatabaseList();
                UpdateUiState();
            });
        }

        /// <summary>
        /// The null check lets this run when the title view is not bound; the name is read from the
        /// record, not from the form field.
        /// </summary>
        private void LoadTitleText() {
            if (_tvTitle != null) {
                _tvTitle.Text = EventManager.EventRecord.Name;
            }
        }

        /// <summary>
        /// The subtitle shows the summary string built by EventManager.Activities.
        /// </summary>
        private void LoadSubtitleText() {
            if (_tvSubTitle != null) {
                _tvSubTitle.Text = EventManager.Activities.GetClassesAndCompetitorsAndFinishersString();
            }
        }

        /// <summary>
        /// Forwards the click to B2Click subscribers; the null-conditional call skips when there
        /// are none.
        /// </summary>
        private void B2_Click(object sender, System.EventArgs e) {
            B2Click?.Invoke(sender, e);
        }

        private void B1_Click(object sender, System.EventArgs e) {
            B1Click?.Invoke(sender, e);
        }

        /// <summary>
        /// The three publication switches skip changes made while UpdateFormFields fills the form,
        /// so a refresh never triggers a center update.
        /// </summary>
        private void _sw_isPublic_CheckedChange(object sender , CompoundButton.CheckedChangeEventArgs e) {
            if (_ignoreChangeEvent) return;
            SetIsPublic();
        }

        private void _sw_publishResults_CheckedChange(object sender , CompoundButton.CheckedChangeEventArgs e) {
            if (_ignoreChangeEvent) return;
            SetPublishResults();
        }

        private void _sw_publishCourses_CheckedChange(object sender , CompoundButton.CheckedChangeEventArgs e) {
            if (_ignoreChangeEvent) return;
            SetPublishCourses();
        }

        /// <summary>
        /// Stores the new switch state and sends it through the publication endpoint, since true is
        /// passed positionally. A failed center call restores the old state in both record and
        /// switch.
        /// </summary>
        private void SetIsPublic() {
            var oldState = EventManager.EventRecord.EventSettings.IsPublic;
            if (oldState == _sw_isPublic.Checked) return;
            EventManager.EventRecord.EventSettings.IsPublic = _sw_isPublic.Checked;
            if (UpdateEventSettingsInCenterAndLocally(true) == UpdateEventResult.FailedToUpdateInCenter) {
                ResetIsPublic(oldState);
            }
            TryToRunOnUiThread(() => { UpdateUiState(); });
        }

        /// <summary>
        /// Setting Checked here raises CheckedChange again. SetIsPublic then sees the stored value
        /// equal to the switch and returns, so the reset does not loop.
        /// </summary>
        private void ResetIsPublic(bool oldState) {
            EventManager.EventRecord.EventSettings.IsPublic = oldState;
            _sw_isPublic.Checked = oldState;
        }

        /// <summary>
        /// Same pattern as SetIsPublic for publishing results: update, send to the center, and
        /// reset on failure.
        /// </summary>
        private void SetPublishResults() {
            var oldState = EventManager.EventRecord.EventSettings.PublishResults;
            if (oldState == _sw_publishResults.Checked) return;
            EventManager.EventRecord.EventSettings.PublishResults = _sw_publishResults.Checked;
            if (UpdateEventSettingsInCenterAndLocally(updatePublicationSettings: true) == UpdateEventResult.FailedToUpdateInCenter) {
                ResetPublishResults(oldState);
            }
            TryToRunOnUiThread(() => { UpdateUiState(); });
        }

        private void ResetPublishResults(bool oldState) {
            EventManager.EventRecord.EventSettings.PublishResults = oldState;
            _sw_publishResults.Checked = oldState;
        }

        /// <summary>
        /// Turning course publishing off applies at once. Turning it on first shows a confirmation
        /// notice, and only the confirm callback stores and sends the change. Cancel resets the
        /// switch, which re-enters this method and returns at the equality check.
        /// </summary>
        private void SetPublishCourses() {
            var oldState = EventManager.EventRecord.EventSettings.PublishCourses;
            if (oldState == _sw_publishCourses.Checked) return;
            if (oldState) {
                EventManager.EventRecord.EventSettings.PublishCourses = _sw_publishCourses.Checked;
                if (UpdateEventSettingsInCenterAndLocally(updatePublicationSettings: true) == UpdateEventResult.FailedToUpdateInCenter) {
                    ResetPublishCourses(oldState);
                }
            }
            else {
                Parent?.ShowConfirmCancelDialog(GetString(Resource.String.NoticeTitle), GetString(Resource.String.PublishCoursesConsequenceNotice), () => {
                    EventManager.EventRecord.EventSettings.PublishCourses = _sw_publishCourses.Checked;
                    if (UpdateEventSettingsInCenterAndLocally(updatePublicationSettings: true) == UpdateEventResult.FailedToUpdateInCenter) {
                        ResetPublishCourses(oldState);
                    }
                    TryToRunOnUiThread(() => { UpdateUiState(); });
                }, () => {
                    ResetPublishCourses(oldState);
                    TryToRunOnUiThread(() => { UpdateUiState(); });
                });
            }
        }

        private void ResetPublishCourses(bool oldState) {
            EventManager.EventRecord.EventSettings.PublishCourses = oldState;
            _sw_publishCourses.Checked = oldState;
        }

        /// <summary>
        /// Outcome of a settings update. Callers only test for FailedToUpdateInCenter; the other
        /// two values both mean the record was saved.
        /// </summary>
        private enum UpdateEventResult {
            SucessfullyUpdatedInCenter,
            FailedToUpdateInCenter,
            UpdatedLocallyOnly
        }

        /// <summary>
        /// Publication switches use the dedicated publication endpoint; other settings send the
        /// whole event without courses. A linked event is updated from the service response, then
        /// saved.
        /// </summary>
        private UpdateEventResult UpdateEventSettingsInCenterAndLocally(bool updatePublicationSettings = false) {
            // The response is merged into the record before saving the EventSettings part. A null
            // response returns FailedToUpdateInCenter without saving, so the caller must restore
            // the in-memory value.
            if (EventManager.EventRecord.EventSettings.IsLinkedWithCenter) {
                var response = updatePublicationSettings ? 
                    SportidentCenter.Event.UpdatePublicationSettings(EventManager.EventRecord) : SportidentCenter.Event.UpdateEvent(EventManager.EventRecord, updateCourses: false);
                if (response == null) { 
                    Parent?.ShowToast(Resources.GetString(Resource.String.ErrorCommunicationSportIdentCenter));
                    return UpdateEventResult.FailedToUpdateInCenter;
                }
                EventManager.UpdateEventRecordWithDataFromCenter(response);
                EventDatabase.UpdateEventRecord(EventManager.EventRecord, EventDatabase.EventRecordUpdateType.EventSettings);
                // Both branches then request a result upload on the UI thread after the save.
                TryToRunOnUiThread(() => { EventManager.Results.TryToUploadResults(); });
                return UpdateEventResult.SucessfullyUpdatedInCenter;
            }
            else {
                EventDatabase.UpdateEventRecord(EventManager.EventRecord, EventDatabase.EventRecordUpdateType.EventSettings);
                TryToRunOnUiThread(() => { EventManager.Results.TryToUploadResults(); });
                return UpdateEventResult.UpdatedLocallyOnly;
            }
        }

        /// <summary>
        /// Saves only when the switch differs from the stored value, so programmatic assignments of
        /// the same value write nothing.
        /// </summary>
        private void _sw_autoAssignCourses_CheckedChange(object sender , CompoundButton.CheckedChangeEventArgs e) {
            if (EventManager.EventRecord.EventSettings.AutoAssignClasses != _sw_autoAssignCourses.Checked) {
                EventManager.EventRecord.EventSettings.AutoAssignClasses = _sw_autoAssignCourses.Checked;
                EventDatabase.UpdateEventRecord(EventManager.EventRecord, EventDatabase.EventRecordUpdateType.EventSettings);
            }
        }

        private void _sw_readoutSameSICard_CheckedChange(object sender , CompoundButton.CheckedChangeEventArgs e) {
            if (EventManager.EventRecord.EventSettings.AllowCardReuse != _sw_readoutSameSICard.Checked) {
                EventManager.EventRecord.EventSettings.AllowCardReuse = _sw_readoutSameSICard.Checked;
                EventDatabase.UpdateEventRecord(EventManager.EventRecord, EventDatabase.EventRecordUpdateType.EventSettings);
            }
        }

        private void _sw_autoGenerateCourses_CheckedChange(object sender , CompoundButton.CheckedChangeEventArgs e) {
            if (EventManager.EventRecord.EventSettings.AutoGenerateCourses != _sw_autoGenerateCourses.Checked) {
                EventManager.EventRecord.EventSettings.AutoGenerateCourses = _sw_autoGenerateCourses.Checked;
                EventDatabase.UpdateEventRecord(EventManager.EventRecord, EventDatabase.EventRecordUpdateType.EventSettings); 
            }
        }

        private void _sw_askForPersonalData_CheckedChange(object sender , CompoundButton.CheckedChangeEventArgs e) {
            if (EventManager.EventRecord.EventSettings.AskForPersonalData != _sw_askForPersonalData.Checked) {
                EventManager.EventRecord.EventSettings.AskForPersonalData = _sw_askForPersonalData.Checked;
                EventDatabase.UpdateEventRecord(EventManager.EventRecord, EventDatabase.EventRecordUpdateType.EventSettings); 
            }
        }

        private void _sw_readPersonalData_CheckedChange(object sender , CompoundButton.CheckedChangeEventArgs e) {
            if (EventManager.EventRecord.EventSettings.ReadPersonalDataFromCard != _sw_readPersonalData.Checked) {
                EventManager.EventRecord.EventSettings.ReadPersonalDataFromCard = _sw_readPersonalData.Checked;
                EventDatabase.UpdateEventRecord(EventManager.EventRecord, EventDatabase.EventRecordUpdateType.EventSettings);
            }
        }

        /// <summary>
        /// Unlike the other switches, these two save on every CheckedChange without comparing
        /// first.
        /// </summary>
        private void _sw_addEntriesToCompetitorDatabase_CheckedChange(object sender , CompoundButton.CheckedChangeEventArgs e) {
            EventManager.EventRecord.EventSettings.AddEntriesToCompetitorDatabase = _sw_addEntriesToCompetitorDatabase.Checked;
            EventDatabase.UpdateEventRecord(EventManager.EventRecord, EventDatabase.EventRecordUpdateType.EventSettings);
        }

        private void _sw_updateEntriesInCompetitorDatabase_CheckedChange(object sender , CompoundButton.CheckedChangeEventArgs e) {
            EventManager.EventRecord.EventSettings.UpdateEntriesInCompetitorDatabase = _sw_updateEntriesInCompetitorDatabase.Checked;
            EventDatabase.UpdateEventRecord(EventManager.EventRecord, EventDatabase.EventRecordUpdateType.EventSettings);
        }

        /// <summary>
        /// Does nothing for an already linked event. SetEventName runs first so a non-empty name is
        /// applied before the event is created in the center. Linking needs a signed-in user;
        /// otherwise the login dialog runs the same steps in its callback.
        /// </summary>
        private void _btn_linkWithCenter_Click(object sender, System.EventArgs e) {
            if (EventManager.EventRecord.EventSettings.IsLinkedWithCenter) {
                return;
            }
            SetEventName();
            if (SportidentCenter.CurrentUser.SignedIn) {
                // The button is disabled before the worker starts so a second tap cannot start
                // another link attempt.
                _btn_linkWithCenter.Enabled = false;
                new Thread(() => { TryToLinkWithCenter(); }).Start();
            }
            else {
                Parent?.ShowLoginDialog(Resources.GetString(Resource.String.LoginToLink), () => {
                    _btn_linkWithCenter.Enabled = false;
                    new Thread(() => { TryToLinkWithCenter(); }).Start();
                });
            }
        }

        /// <summary>
        /// Refreshes the event from the center through EventManager; it is called on the resume
        /// background thread.
        /// </summary>
        private void TryToGetEventDataFromCenter() {
            EventManager.UpdateEventRecordWithDataFromCenter();
        }

        /// <summary>
        /// Downloads and then uploads competitor databases; it is called on its own thread from
        /// OnResumeParent.
        /// </summary>
        private void TryToGetCompetitorDatabasesFromCenter() {
            CompetitorDatabaseManager.DownloadCompetitorDatabases();
            CompetitorDatabaseManager.UploadCompetitorDatabases();
        }

        /// <summary>
        /// Runs on a worker thread, so every view change is marshaled to the UI thread. The center
        /// call itself runs on the worker.
        /// </summary>
        private void TryToLinkWithCenter() {
            TryToRunOnUiThread(() => { _btn_linkWithCenter.Text = Resources.GetString(Resource.String.LinkingWithCenter); });
            var response = SportidentCenter.Event.CreateEventAndLinkWithApp(EventManager.EventRecord);
            TryToRunOnUiThread(() => {
                // On success the response is merged and the whole record is saved. On failure the
                // button, publish switch, cloud icon and a toast are restored to the unlinked
                // state.
                if (response != null) {
                    EventManager.UpdateEventRecordWithDataFromCenter(EventManager.EventRecord, response);
                    EventDatabase.UpdateEventRecord(EventManager.EventRecord, EventDatabase.EventRecordUpdateType.FullRecord);
                }
                else {
                    _btn_linkWithCenter.Text       = Resources.GetString(Resource.String.LinkEvent);
                    _btn_linkWithCenter.Enabled    = true;
                    _sw_publishResults.Visibility  = ViewStates.Gone;
                    _imgCloudStatus.SetImageResource(Resource.Drawable.cloud_o);
                    Parent?.ShowToast(Resources.GetString(Resource.String.ErrorLinkingEventWithCenter));
                }
            });
        }

        /// <summary>
        /// Sets control states from the signed-in user and the record. Competitor database controls
        /// follow MayUseCompetitorDatabases, and the note text tells apart signed-out and locked
        /// users. A linked event shows center controls and its id, while an unlinked one hides
        /// them. Callers run it on the UI thread.
        /// </summary>
        private void UpdateUiState() {
            if (SportidentCenter.CurrentUser.MayUseCompetitorDatabases) {
                _sp_selectCompetitorDatabase.Enabled = true;
                _btn_manageCompetitorDatabases.Enabled = true;
                _tv_competitorDatabaseNotes.Visibility = ViewStates.Gone;
            }
            else {
                _sp_selectCompetitorDatabase.Enabled = false;
                _btn_manageCompetitorDatabases.Enabled = false;
                _tv_competitorDatabaseNotes.Visibility = ViewStates.Visible;
                if (!SportidentCenter.CurrentUser.SignedIn) {
                    _tv_competitorDatabaseNotes.Text = Resources.GetString(Resource.String.CompetitorDatabaseSignedOutNote);
                }
                else {
                    _tv_competitorDatabaseNotes.Text = Resources.GetString(Resource.String.CompetitorDatabaseLockedNote);
                }
            }
            if (EventManager.EventRecord.EventSettings.IsLinkedWithCenter) {
                string eventAccountNote =  string.Format(Resources.GetString(Resource.String.EventManagedInCenter), 
                    EventManager.EventRecord.EventSettings.CenterEventId);
                // With published results the note becomes HTML with a link to the public URL.
                // LinkMovementMethod makes that link open when tapped.
                if (!EventManager.EventRecord.EventSettings.HasPublishedResults) {
                    _tv_sportidentCenterNote.Text = eventAccountNote;
                }
                else {
                    string url = EventManager.EventRecord.EventSettings.ResultsPublicUrl;
                    string resultsFormattedHtml = eventAccountNote + "<br>&nbsp;<br>" + Resources.GetString(Resource.String.ResultsPublicUrl) + ":<br>" +
                                                  $"<a href=\"{url}\">{url}</a>";
                    _tv_sportidentCenterNote.TextFormatted = AndroidHelper.GetFormattedTextFromHtml(resultsFormattedHtml);
                    _tv_sportidentCenterNote.MovementMethod = LinkMovementMethod.Instance;
                }
                // The cloud icon shows the web state only when the results upload is UpToDate; any
                // other upload state shows the sync icon.
                if (EventManager.EventRecord.ResultsUploadState == EventRecord.UploadState.UpToDate) {
                    _imgCloudStatus.SetImageResource(Resource.Drawable.cloud_s_web);
                }
                else if (EventManager.EventRecord.ResultsUploadState == EventRecord.UploadState.OutOfDate) {
                    _imgCloudStatus.SetImageResource(Resource.Drawable.cloud_s_sync);
                }
                else {
                    _imgCloudStatus.SetImageResource(Resource.Drawable.cloud_s_sync);
                }
                _btn_linkWithCenter.Visibility       = ViewStates.Gone;
                _btn_manageEvent.Visibility          = ViewStates.Visible;
                _sw_isPublic.Visibility              = ViewStates.Visible;
                _sw_publishResults.Visibility        = ViewStates.Visible;
                _sw_publishCourses.Visibility        = ViewStates.Visible;
                // The publish courses switch is hidden unless the OCAD import feature is enabled.
                if (!AppManager.Settings.EnableFeatureOcadImport) {
                    _sw_publishCourses.Visibility = ViewStates.Gone;
                }
                // It can be toggled when courses were already published, or when results are
                // published and a map file exists.
                _sw_publishCourses.Enabled = EventManager.EventRecord.EventSettings.HasPublishedCourses ||
                                             (EventManager.EventRecord.EventSettings.HasPublishedResults && EventManager.EventRecord.ClassCourseData.HasMapFile);
            }
            else {
                _btn_manageEvent.Visibility          = ViewStates.Gone;
                _btn_linkWithCenter.Text             = Resources.GetString(Resource.String.LinkEvent);
                _btn_linkWithCenter.Enabled          = true;
                _sw_isPublic.Visibility              = ViewStates.Gone;
                _sw_publishResults.Visibility        = ViewStates.Gone;
                _sw_publishCourses.Visibility        = ViewStates.Gone;
                _imgCloudStatus.SetImageResource(Resource.Drawable.cloud_x);
            }
            // The subscription notice appears only for a signed-in user without an active
            // subscription.
            if (SportidentCenter.CurrentUser.SignedIn && !SportidentCenter.CurrentUser.HasActiveSubscription) {
                _tv_activeSubscriptionRequired.Visibility = ViewStates.Visible;
            }
            else {
                _tv_activeSubscriptionRequired.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Opens event management in the center for the linked event's CenterEventId; the button is
        /// visible only when the event is linked.
        /// </summary>
        private void _btn_manageEvent_Click(object sender, System.EventArgs e) {
            ASportidentCenter.ShowManageEvent(Parent, EventManager.EventRecord.EventSettings.CenterEventId);
        }
    }
}
