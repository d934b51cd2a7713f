/*
 * Shows the current event's card readouts as an expandable list and runs the workflow that turns a
 * read SPORTident card into a stored, evaluated entry. When the fragment becomes visible (on
 * resume or when the visibility hint is set), OnSelected binds to the background service and
 * listens for device setup changes. Once a device is connected with a readout configuration, it
 * hooks the card events and switches the device to readout mode. Hiding the fragment unhooks those
 * events and sets the mode to none. A completed read is saved as a CardDataRecord and matched to
 * entry records by card number: it is rejected as a duplicate, linked to a free entry, or used for
 * a new entry, which may be chosen or registered in AAssignCard or AEditCompetitor and handled on
 * return in OnActivityResult. The list stays current through the static DatabaseEntryRecordChanged
 * event.
 */
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Linq;
using MiniReader.Entities;
using MiniReader.Entities.Event;
using MiniReader.Helpers;
using SPORTident;
using SPORTident.Communication;
using SportidentDevice = SPORTident.Communication.SportidentDevice;
using MiniReader.Application;
using MiniReader.Application.Event;
using Android.Graphics;
using static MiniReader.Application.Event.EventDatabase;
using static MiniReader.Entities.Event.SplitTime;
using Android.Support.V4.Content;
using MiniReader.Services.Background;
using Enum = System.Enum;
using Exception = System.Exception;
using Event = MiniReader.Application.Event;
using System.ComponentModel;
using static MiniReader.Services.Background.CommunicationExtension;
using MiniReader.Adapters;

namespace MiniReader.Activities
{
    /// <summary>
    /// Parent, from the base class, supplies the service binding, toasts, dialogs and the activity
    /// context used by most methods below, so most of them first check that it is present and
    /// bound.
    /// </summary>
    public class FragmentReadout : FragmentBaseClass<AEventDisplay>
    {
        private readonly string TAG = nameof(FragmentReadout);

        /// <summary>
        /// Time after which the result dialog from ShowCardReadoutDialog dismisses itself, in
        /// milliseconds, so 3 seconds.
        /// </summary>
        private const int CARD_READOUT_DIALOG_DELAY_MS = 3000;
        
        private ExpandableListView _listCompetitor;
        private ExpandableReadoutAdapter _listAdapter;
        private TextView _tvTitle;
        private TextView _tvSubTitle;
        private ProgressBar _pbReadout;
        private TextView _tvStatusReadout;
        private RelativeLayout _rlReadout;
        private LinearLayout _llInfoBox;
        private LinearLayout _llSortAndSearch;
        private Spinner _spinnerSort;
        private ArrayAdapter _sortAdapter;
        private EditText _etSearchText;
        private Button _btClearSearch;

        /// <summary>
        /// Set in OnSelected and cleared in OnUnselected; PerformNewConnectionAttempt does nothing
        /// while it is false, so setup changes that arrive while the fragment is hidden do not
        /// switch the device into readout mode.
        /// </summary>
        private bool _selected;
        /// <summary>
        /// True while the card event handlers are attached and readout mode has been requested;
        /// SetModeToReadout returns early while it is set, and OnSelected and SetModeToNone clear
        /// it so the next attempt subscribes again.
        /// </summary>
        private bool _isReadout;

        /// <summary>
        /// Makes the automatic configuration-change proposal appear at most once per fragment
        /// instance; nothing resets it, although a tap on the progress bar can still open the
        /// dialog.
        /// </summary>
        private bool _askedForDeviceConfigurationChange;

        protected override int Layout { get; } = Resource.Layout.fragment_readout;
        
        #region Reaction to events

        /// <summary>
        /// Runs once per view creation: finds the views, fills the list from the database and
        /// attaches the handlers. Each handler is removed before it is added, so a second call
        /// leaves one subscription instead of two.
        /// </summary>
        protected override void OnCreateViewParent(View fragment)
        {
            Application.Logger.Debug(TAG, nameof(OnCreateViewParent), "Begin");

            _rlReadout = fragment.FindViewById<RelativeLayout>(Resource.Id.RelativeLayoutReadout);
            _rlReadout.Visibility = ViewStates.Visible;

            _tvStatusReadout = fragment.FindViewById<TextView>(Resource.Id.TextViewReadoutStatus);

            _pbReadout = fragment.FindViewById<ProgressBar>(Resource.Id.ProgressBarReadout);
            _pbReadout.Click += _pbReadout_Click;
            // Both tints start gray; SetLabel later switches them to green or dark gray depending
            // on the device state.
            _pbReadout.ProgressTintList = ColorStateList.ValueOf(Color.Gray);
            _pbReadout.ProgressBackgroundTintList = ColorStateList.ValueOf(Color.Gray);

            _tvTitle = fragment.FindViewById<TextView>(Resource.Id.TextViewTitle);
            _tvTitle.Text = GetString(Resource.String.readoutTitle);

            _tvSubTitle = fragment.FindViewById<TextView>(Resource.Id.TextViewSubtitle);
            _tvSubTitle.Text = GetString(Resource.String.competitorSelectCardBegin);

            _llInfoBox = fragment.FindViewById<LinearLayout>(Resource.Id.FrameLayoutInfo);
            // Places the info box to the left of the readout status block by adding a layout rule
            // to its existing RelativeLayout parameters.
            var buttonParams = (RelativeLayout.LayoutParams)_llInfoBox.LayoutParameters;
            buttonParams.AddRule(LayoutRules.LeftOf, _rlReadout.Id);

            _llSortAndSearch = fragment.FindViewById<LinearLayout>(Resource.Id.LayoutSortAndSearch);
            // The sort and search bar starts hidden; the scroll handler shows it when the list is
            // at its top, and OnResumeParent shows it again if a search is still active.
            _llSortAndSearch.Visibility = ViewStates.Gone;

            _listCompetitor = fragment.FindViewById<ExpandableListView>(Resource.Id.ListViewCompetitor);

            // The adapter starts with an empty list and is filled by
            // DisplayAllEntriesWithCardData; later changes arrive one record at a time through the
            // database event.
            var items = new List<ReadoutListItem>();
            _listAdapter = new ExpandableReadoutAdapter(Activity.LayoutInflater, items);

            _listCompetitor.SetAdapter(_listAdapter);

            // Remove-then-add keeps a single subscription even if this setup runs again on the
            // same list view.
            _listCompetitor.ScrollStateChanged -= _listCompetitor_ScrollStateChanged;
            _listCompetitor.ScrollStateChanged += _listCompetitor_ScrollStateChanged;

            _listAdapter.EditButtonClick -= _listAdapter_EditButtonClick;
            _listAdapter.EditButtonClick += _listAdapter_EditButtonClick;

            _listAdapter.PrintButtonClick -= _listAdapter_PrintButtonClick;
            _listAdapter.PrintButtonClick += _listAdapter_PrintButtonClick;

            // Loads every entry of the current event that already has split times into the list.
            DisplayAllEntriesWithCardData();


            // This subscription is static and is removed in OnDestroyParent, so the handler
            // does not stay on the event after the fragment is gone.
            EventDatabase.DatabaseEntryRecordChanged -= EventDatabase_DatabaseEntryRecordChanged;
            EventDatabase.DatabaseEntryRecordChanged += EventDatabase_DatabaseEntryRecordChanged;

            _spinnerSort = fragment.FindViewById<Spinner>(Resource.Id.SpinnerSort);

            _sortAdapter = new ArrayAdapter(fragment.Context, Resource.Layout.spinner_item);

            _sortAdapter.SetDropDownViewResource(Resource.Layout.simple_sort_list_item);

            // The order added here is the order shown in the spinner; SortCompetitors matches the
            // selected text against the same three resource strings, so labels and comparisons
            // must stay in step.
            _sortAdapter.Add(fragment.Context.Resources.GetString(Resource.String.sortAsReadout));
            _sortAdapter.Add(fragment.Context.Resources.GetString(Resource.String.sortAsAlphabetical));
            _sortAdapter.Add(fragment.Context.Resources.GetString(Resource.String.sortAsFamily));

            _spinnerSort.Adapter = _sortAdapter;

            _spinnerSort.ItemSelected -= _spinnerSort_ItemSelected;
            _spinnerSort.ItemSelected += _spinnerSort_ItemSelected;

            // Like the database event, this is a static event and is removed again in
            // OnDestroyParent.
            EventManager.PrintingStateChanged -= Printer_PrintingStateChanged;
            EventManager.PrintingStateChanged += Printer_PrintingStateChanged;

            _etSearchText = fragment.FindViewById<EditText>(Resource.Id.EditTextSearchText);
            _etSearchText.TextChanged -= _etSearchText_TextChanged;
            _etSearchText.TextChanged += _etSearchText_TextChanged;

            _btClearSearch = fragment.FindViewById<Button>(Resource.Id.ButtonClearSearch);
            _btClearSearch.Click -= _btClearSearch_Click;
            _btClearSearch.Click += _btClearSearch_Click;
        }

        private void _etSearchText_TextChanged(object sender, Android.Text.TextChangedEventArgs e)
        {
            // Runs on every text change, so the list is filtered again with each keystroke.
            PerformSearch(e.Text.ToString());
        }
        private void PerformSearch(string searchFor)
        {
            // Empty input clears the filter instead of filtering for an empty string.
            if (string.IsNullOrEmpty(searchFor))
            {
                _listAdapter.ResetSearch();
            }
            else
            {
                _listAdapter.Filter.InvokeFilter(searchFor);
            }
        }

        private void _btClearSearch_Click(object sender, EventArgs e)
        {
            // Setting the text to empty raises TextChanged, which calls PerformSearch with an
            // empty string and so resets the adapter's filter before the bar is hidden.
            _etSearchText.Text = "";
            _llSortAndSearch.Visibility = ViewStates.Gone;
            HideKeyboard();
        }

        /// <summary>
        /// Sorts by the display text of the chosen spinner entry, not by its position.
        /// </summary>
        private void _spinnerSort_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            SortCompetitors(_sortAdapter.GetItem(e.Position).ToString());
        }

        /// <summary>
        /// Maps the chosen label to one of three adapter sort calls by comparing it with the
        /// localized strings; text that matches none of them leaves the order unchanged.
        /// </summary>
        private void SortCompetitors(string sortOption)
        {
            string sortAsReadout = Context.Resources.GetString(Resource.String.sortAsReadout);
            string sortAsAlphabetical = Context.Resources.GetString(Resource.String.sortAsAlphabetical);
            string sortAsFamily = Context.Resources.GetString(Resource.String.sortAsFamily);

            if (sortOption == sortAsReadout)
            {
                _listAdapter.SortByReadoutTime();
            }
            else if (sortOption == sortAsAlphabetical)
            {
                _listAdapter.SortByFirstName();
            }
            else if (sortOption == sortAsFamily)
            {
                _listAdapter.SortByFamilyName();
            }
        }

        /// <summary>
        /// Shows the sort and search bar when the first visible row sits exactly at the top, and
        /// hides it again as soon as the user starts a touch scroll while the search box is empty.
        /// Both checks run on the same event, so at the top with an empty search a touch scroll
        /// ends with the bar hidden, because the second check runs last.
        /// </summary>
        private void _listCompetitor_ScrollStateChanged(object sender, AbsListView.ScrollStateChangedEventArgs e)
        {
            try
            {
                View view = _listCompetitor.GetChildAt(0);
                // This is the first item on the list
                if (view != null && view.Top == 0)
                {
                    _llSortAndSearch.Visibility = ViewStates.Visible;
                }

                // A non-empty search keeps the bar visible during scrolling, so the active filter
                // text stays on screen.
                if (e.ScrollState == ScrollState.TouchScroll && _etSearchText.Text == string.Empty)
                {
                    _llSortAndSearch.Visibility = ViewStates.Gone;
                    HideKeyboard();
                }
            }
            catch (Exception ex)
            {
                Application.Logger.Warn(TAG, nameof(_listCompetitor_ScrollStateChanged), ex);
            }
        }

        /// <summary>
        /// Hides the soft keyboard only when some view in the activity has focus, because the
        /// window token is taken from that focused view.
        /// </summary>
        private void HideKeyboard()
        {
            if (Activity.CurrentFocus != null)
            {
                InputMethodManager inputMethodManager = (InputMethodManager)Context.GetSystemService(Context.InputMethodService);
                inputMethodManager.HideSoftInputFromWindow(Activity.CurrentFocus.WindowToken, HideSoftInputFlags.NotAlways);
            }
        }

        /// <summary>
        /// Disables the list's print buttons while a print job runs and enables them again
        /// afterwards; events that arrive after the fragment is detached are ignored, and any other
        /// change type does nothing.
        /// </summary>
        private void Printer_PrintingStateChanged(object sender, EventManager.PrintingChangedEventArgs e)
        {
            if (!IsAdded) return;
            switch (e.Type)
            {
                case EventManager.PrintingChangedEventArgs.ChangeType.Printing:
                    SetPrintButtonsEnabled(false);
                    break;

                case EventManager.PrintingChangedEventArgs.ChangeType.NotPrinting:
                    SetPrintButtonsEnabled(true);
                    break;
            }
        }

        /// <summary>
        /// The adapter is changed only inside TryToRunOnUiThread, so this can be called from
        /// whichever thread raises the printing event.
        /// </summary>
        private void SetPrintButtonsEnabled(bool enabled)
        {
            TryToRunOnUiThread(
                () =>
                {
                    _listAdapter.EnablePrintButtons(enabled);
                }
            );
        }

        /// <summary>
        /// Reads all entry records of the current event on the calling thread, then builds and adds
        /// the list items on the UI thread; if the database returns null, the list is left as it
        /// is.
        /// </summary>
        private void DisplayAllEntriesWithCardData()
        {
            List<EntryRecord> records = EventDatabase.GetAllEntryRecords(EventManager.EventId);
            if (records == null) return;

            TryToRunOnUiThread(
                () =>
                {
                    var list = new List<ReadoutListItem>();

                    foreach (EntryRecord record in records)
                    {
                        // Entries without split times give null and are left out, so only
                        // competitors with read card data appear.
                        ReadoutListItem value = SubtaskCreateHeader(record);
                        if (value != null)
                        {
                            list.Add(value);
                        }
                    }

                    _listAdapter.AddAll(list);
                });
        }

        /// <summary>
        /// Turns one entry record into a list header with one subitem row per displayed split time,
        /// plus a closing subitem built with true. Each row carries a label, a control code, the
        /// time since the previous control and the running time from the start. The method returns
        /// null when the entry has no split times, and callers treat that as "not shown".
        /// </summary>
        private static ReadoutListItem SubtaskCreateHeader(EntryRecord entryRecord)
        {
            var readoutListSubItems = new List<ReadoutListSubitem>();
            if (entryRecord.ResultData.SplitTimes == null)
            {
                return null;
            }

            // Any resolution finer than whole seconds shows tenths.
            bool isAdvancedTimeResolution = EventManager.EventRecord.RaceData.TimeResolution !=
                                            TimeResolution.Seconds;

            foreach (var splitTime in entryRecord.ResultData.SplitTimes)
            {
                string elapsed = TimeHelper.GetTimeSpanString(splitTime.DiffToPrevious, isAdvancedTimeResolution);
                string running = TimeHelper.GetTimeSpanString(splitTime.DiffToStart, isAdvancedTimeResolution);

                // A split whose clock time and time from start are both at their minimum values
                // has no recorded time, so both time columns are left blank instead of showing a
                // formatted minimum value.
                if (splitTime.ClockTime == DateTime.MinValue &&
                    splitTime.DiffToStart == TimeSpan.MinValue)
                {
                    elapsed = string.Empty;
                    running = string.Empty;
                }

                string controlNumber = splitTime.ControlNumber;

                // Clear, check and start punches get a row only when they carry a clock time. That
                // row shows the clipped label and the time of day in the last column instead of a
                // running time.
                if (splitTime.IsClearPunch || splitTime.IsCheckPunch || splitTime.IsStartPunch)
                {
                    if (splitTime.ClockTime != DateTime.MinValue)
                    {
                        string controlLabel = string.Empty;
                        if (splitTime.IsClearPunch)
                        {
                            // Labels are clipped to three characters so they fit the column that
                            // otherwise holds the control number.
                            controlLabel = StringHelper.Clip(AppManager.BaseContext.Resources.GetString(
                                Resource.String.labelClearControl), 3);
                        }
                        else if (splitTime.IsCheckPunch)
                        {
                            controlLabel = StringHelper.Clip(AppManager.BaseContext.Resources.GetString(
                                    Resource.String.labelCheckControl),
                                3);
                        }
                        else if (splitTime.IsStartPunch)
                        {
                            // A start punch with status Additional gets no row at all; continue
                            // moves straight to the next split time.
                            if (splitTime.Status == SplitTimeStatus.Additional)
                                continue; //this control is missing

                            controlLabel = StringHelper.Clip(AppManager.BaseContext.Resources.GetString(
                                    Resource.String.labelStartControl),
                                3);
                        }

                        readoutListSubItems.Add(
                            new ReadoutListSubitem(
                                controlLabel,
                                string.Empty,
                                string.Empty,
                                TimeHelper.GetTimeString(splitTime.ClockTime, isAdvancedTimeResolution)));
                    }
                }
                else if (splitTime.IsFinishPunch)
                {
                    // A finish punch with status Additional gets no row.
                    if (splitTime.Status != SplitTimeStatus.Additional)
                    {
                        string controlLabel = StringHelper.Clip(AppManager.BaseContext.Resources.GetString(
                                Resource.String.labelFinishControl),
                            3);

                        readoutListSubItems.Add(
                            new ReadoutListSubitem(
                                controlLabel,
                                string.Empty,
                                elapsed,
                                running));
                    }
                }
                else if (splitTime.Status.Equals(SplitTimeStatus.Missing))
                {
                    readoutListSubItems.Add(
                        new ReadoutListSubitem(
                            controlNumber,
                            splitTime.ControlCode,
                            string.Empty,
                            AppManager.BaseContext.Resources.GetString(Resource.String.labelMissingControl)));
                }
                else if (splitTime.Status.Equals(SplitTimeStatus.Additional))
                {
                    readoutListSubItems.Add(
                        new ReadoutListSubitem(
                            controlNumber,
                            splitTime.ControlCode,
                            string.Empty,
                            running));
                }
                else
                {
                    readoutListSubItems.Add(
                        new ReadoutListSubitem(
                            controlNumber,
                            splitTime.ControlCode,
                            elapsed,
                            running));
                }
            }

            // The result text shown in the header comes from the results manager, not from the
            // split rows built above.
            string result = EventManager.Results.GetResultString(entryRecord);

            readoutListSubItems.Add(new ReadoutListSubitem(true));

            // The class id is turned into its display name here, so the list shows the name and
            // not the id.
            string eventClassName = EventManager.Classes.GetClassName(entryRecord.ClassId);
            var readoutListItem = new ReadoutListItem(
                entryRecord.FirstName,
                entryRecord.FamilyName,
                eventClassName,
                entryRecord.CardNumber,
                entryRecord.EntryTimeUnix,
                entryRecord.ReadoutTime,
                result,
                entryRecord.Id,
                readoutListSubItems);

            return readoutListItem;
        }

        /// <summary>
        /// Keeps the list in step with the database on the UI thread. An insert or update rebuilds
        /// the item, and if the record no longer has split times it is removed instead. A removal
        /// drops the item. The current search is run again afterwards so the filter applies to the
        /// changed data.
        /// </summary>
        private void EventDatabase_DatabaseEntryRecordChanged(object sender, RecordChangedEventArgs<EntryRecord> e)
        {
            TryToRunOnUiThread(
                () =>
                {
                    switch (e.ChangeType)
                    {
                        case ChangeType.Inserted:
                        case ChangeType.Updated:
                            ReadoutListItem readoutListItem = SubtaskCreateHeader(e.Record);
                            if (readoutListItem != null)
                            {
                                // AddOrUpdate is keyed by the entry record id, so an update
                                // replaces the existing row instead of adding a second one.
                                _listAdapter.AddOrUpdate(e.Record.Id, readoutListItem);
                            }
                            else
                            {
                                _listAdapter.Remove(e.Record.Id);
                            }

                            break;
                        case ChangeType.Removed:
                            _listAdapter.Remove(e.Record.Id);
                            break;
                    }

                    if (_etSearchText.Text != "")
                    {
                        PerformSearch(_etSearchText.Text);
                    }
                }
            );
        }

        protected override void OnCreateParent(Bundle savedInstanceStat)
        {
        }

        /// <summary>
        /// Restores the sort and search bar when a search is still active, then tries to enter
        /// readout mode; OnSelected checks on its own whether the fragment is attached and visible.
        /// </summary>
        protected override void OnResumeParent()
        {
            if (_etSearchText.Text != string.Empty)
            {
                _llSortAndSearch.Visibility = ViewStates.Visible;
            }
            OnSelected();
        }

        /// <summary>
        /// The bar is always hidden on pause; OnResumeParent shows it again only if the search box
        /// still has text.
        /// </summary>
        protected override void OnPauseParent()
        {
            _llSortAndSearch.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// Public hook that releases the device through OnUnselected; OnPauseParent itself does not
        /// stop readout mode.
        /// </summary>
        public void ActivityOnPause()
        {
            OnUnselected();
        }

        protected override void OnStopParent()
        {

        }

        /// <summary>
        /// Removes only the two static subscriptions; the card and setup handlers on the background
        /// service are removed in SetModeToNone.
        /// </summary>
        protected override void OnDestroyParent()
        {
            EventDatabase.DatabaseEntryRecordChanged -= EventDatabase_DatabaseEntryRecordChanged;
            EventManager.PrintingStateChanged -= Printer_PrintingStateChanged;
        }

        /// <summary>
        /// Request codes that OnActivityResult uses to tell apart a return from registering a
        /// competitor and a return from assigning a card.
        /// </summary>
        private static int SAVE_COMPETITOR_REQUEST = 1;
        public static int SELECT_CARD_REQUEST = 2;

        /// <summary>
        /// Handles returns from AEditCompetitor and AAssignCard. Only result codes that are defined
        /// Result values and equal Ok are acted on; cancelled or unknown results do nothing. Record
        /// ids come back as Guid byte arrays, matching ToByteArray in the Open methods below, and a
        /// missing extra becomes Guid.Empty.
        /// </summary>
        public override void OnActivityResult(int requestCode, int resultCode, Intent resultIntent)
        {
            if (requestCode == SAVE_COMPETITOR_REQUEST)
            {
                if (Enum.IsDefined(typeof(Result), resultCode))
                {
                    if (resultCode == (int)Result.Ok)
                    {
                        byte[] entryRecordIdBytes = resultIntent.GetByteArrayExtra("EntryRecordId");
                        Guid entryRecordId = entryRecordIdBytes != null ? new Guid(entryRecordIdBytes) : Guid.Empty;
                        // After a new competitor has been saved from a card read, the result
                        // dialog is shown for the saved entry.
                        ShowCardReadoutDialog(EventDatabase.GetEntryRecord(entryRecordId, false));
                    }
                }
            }
            else if (requestCode == SELECT_CARD_REQUEST)
            {
                if (Enum.IsDefined(typeof(Result), resultCode))
                {
                    if (resultCode == (int)Result.Ok)
                    {
                        byte[] entryRecordIdBytes = resultIntent.GetByteArrayExtra("EntryRecordId");
                        Guid entryRecordId = entryRecordIdBytes != null ? new Guid(entryRecordIdBytes) : Guid.Empty;

                        byte[] cardDataRecordIdBytes = resultIntent.GetByteArrayExtra("CardDataRecordId");
                        Guid cardDataRecordId = cardDataRecordIdBytes != null ? new Guid(cardDataRecordIdBytes) : Guid.Empty;

                        // After the user picks an entry for the card in AAssignCard, the card data
                        // is linked to that entry as if it had been matched automatically.
                        LinkCardDataRecordToExistingEntryRecordAndAssignClass(
                            EventDatabase.GetEntryRecord(entryRecordId, false),
                            EventDatabase.GetCardDataRecord(cardDataRecordId)
                        );
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Each time the visibility hint is set, the setter starts or stops readout mode, so
        /// switching away from this fragment releases the device even without a pause.
        /// </summary>
        public override bool UserVisibleHint
        {
            get { return base.UserVisibleHint; }

            set
            {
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

        /// <summary>
        /// Called both from resume and from the hint setter; it acts only when the fragment is
        /// attached and visible. It clears _isReadout first so that SetModeToReadout subscribes and
        /// requests readout mode again after binding.
        /// </summary>
        private void OnSelected()
        {
            if (!IsAdded) return;
            if (!UserVisibleHint) return;

            _selected = true;

            _isReadout = false;

            ClearAndBind();
        }

        /// <summary>
        /// Binds to the background service if it is not bound yet, then puts the device into mode
        /// none; if there is no Parent, nothing happens.
        /// </summary>
        internal void OnUnselected()
        {
            _selected = false;

            Parent?.BindToBackgroundServiceIfUnboundAndExcecute(() => { SetModeToNone(); });
        }

        #region Inner Methods

        /// <summary>
        /// Clears the parent's queue for valid configurations before binding, then continues in
        /// AfterBoundToService once the service is available.
        /// </summary>
        private void ClearAndBind()
        {
            Parent?.ClearValidConfigurationEstablishedQueue();
            Parent?.BindToBackgroundServiceIfUnboundAndExcecute(AfterBoundToService);
        }



        /// <summary>
        /// Card inserted: shows the card number and sets the bar to 4 percent so it visibly starts
        /// before any read progress arrives.
        /// </summary>
        private void Se_SiCardIn(object sender, SiCardEventArgs e)
        {
            TryToRunOnUiThread(
                () =>
                {
                    _tvStatusReadout.Text = e.Card.Siid;
                    _pbReadout.Progress = 4;
                });

        }

        /// <summary>
        /// Card removed: back to the green ready state with an empty bar.
        /// </summary>
        private void CommunicationExtend_SiCardOut(object sender, SiCardEventArgs e)
        {
            TryToRunOnUiThread(() =>
            {
                SetLabel(Resource.String.strREADY, true);
                _pbReadout.Progress = 0;
            });
        }

        /// <summary>
        /// Mirrors the read progress in the bar. A report of 0 is shown as 5 unless the status text
        /// reads "completed", so an active read never looks like an empty bar.
        /// </summary>
        private void Se_SiCardReadProgressChange(object sender, ProgressChangedEventArgs e)
        {
            TryToRunOnUiThread(() =>
            {
                _pbReadout.Progress = e.ProgressPercentage;

                if (e.ProgressPercentage == 0 && _tvStatusReadout.Text != "completed")
                {
                    _pbReadout.Progress = 5;
                }
            });
        }

        /// <summary>
        /// A failed read empties the bar and shows a short toast; nothing is stored.
        /// </summary>
        private void CommunicationExtend_SiCardReadFailed(object sender, InstructionEventArgs e)
        {
            TryToRunOnUiThread(() =>
            {
                _pbReadout.Progress = 0;
                Toast.MakeText(Parent, Resources.GetString(Resource.String.toast_cardReadFailure), ToastLength.Short).Show();
            });
        }

        /// <summary>
        /// Card read complete. The UI update is posted to the UI thread, but SaveCardDataRecord and
        /// the matching logic run on the thread that raised the event; their UI steps are posted
        /// separately through TryToRunOnUiThread.
        /// </summary>
        private void Se_SiCardReadCompleteGetCard(object sender, SportidentCard e)
        {
            Application.Logger.Info(TAG, nameof(Se_SiCardReadCompleteGetCard), "Card read.");
            TryToRunOnUiThread(() =>
            {
                _tvStatusReadout.Text = Resources.GetString(Resource.String.completed);
                _pbReadout.Progress = 100;
            });

            SaveCardDataRecord(e);
        }

        /// <summary>
        /// Stores the raw card as a new CardDataRecord of the current event, marked as not
        /// uploaded. An insert failure is only logged, and the matching step still runs with the
        /// in-memory record.
        /// </summary>
        private void SaveCardDataRecord(SportidentCard e)
        {

            CardDataRecord cardDataRecord = new CardDataRecord()
            {
                EventId = EventManager.EventId,
                UploadSuccessful = false,
                RawCardData = new CardData()
                {
                    SportidentCard = e
                },
            };

            bool successCardData = EventDatabase.InsertCardDataRecord(cardDataRecord);
            if (!successCardData)
            {
                Application.Logger.Error(TAG, nameof(SaveCardDataRecord), "Could not insert CardData.");
            }

            DecideAfterCardRead(cardDataRecord);
        }

        /// <summary>
        /// Decides what a fresh read becomes. With no entry for the card number, a new entry is
        /// created. If an entry's stored card has identical punches, the read counts as a
        /// duplicate. Otherwise the first entry without a result receives the card. If none is
        /// free, a new entry is created only if Parent allows the card to be used again. Example:
        /// card 12345 with two entries, one already read with the same punches, ends with a toast
        /// and no new record.
        /// </summary>
        private void DecideAfterCardRead(CardDataRecord cardDataRecord)
        {
            if (cardDataRecord == null)
            {
                return;
            }

            string cardNumber = cardDataRecord.RawCardData.SportidentCard.Siid;
            var entryRecords =
                EventDatabase.GetEntryRecordsByCardNumber(
                    EventManager.EventId,
                    cardNumber
                );

            if (entryRecords.Count == 0)
            {
                // There is no entry with this card number, create a new one
                CreateNewEntryRecord(cardDataRecord);
                return;
            }

            // Check if already processed
            foreach (EntryRecord entryRecord in entryRecords)
            {
                // Only entries that already point at stored card data can be compared punch by
                // punch.
                if (entryRecord.ResultData.HasRawCardData)
                {
                    CardDataRecord cd = EventDatabase.GetCardDataRecord(entryRecord.ResultData.CardDataRecordId);

                    // check for punched controls
                    if (cd != null &&
                        SportidentHelper.CheckForIdenticalPunchData(cardDataRecord.RawCardData.SportidentCard, cd.RawCardData.SportidentCard))
                    {
                        // A repeated read still prints the split times again when auto-print is
                        // on, before the toast.
                        if (AppManager.Settings.AutoPrintSplitTimes)
                        {
                            EventManager.Activities.StartPrintIndividualResultThread(Parent, entryRecord);
                        }

                        Parent?.ShowToast(Resources.GetString(Resource.String.toast_cardAlreadyRead));
                        return;
                    }
                }
            }

            // Look for an entry without results
            foreach (EntryRecord entryRecord in entryRecords)
            {
                // Entries are checked in the order the database returns them, and the first one
                // without result data takes the card.
                if (!entryRecord.ResultData.HasResultData)
                {
                    //  No result data, use this record
                    LinkCardDataRecordToExistingEntryRecordAndAssignClass(entryRecord, cardDataRecord);
                    return;
                }
            }

            // There are no unprocessed entries or all are occupied by other cars with the same card number
            if (Parent != null && Parent.CheckIfCardMayBeReusedAndShowErrorMessageIfNot(cardDataRecord.RawCardData.SportidentCard.Siid))
            {
                CreateNewEntryRecord(cardDataRecord);
            }
        }

        /// <summary>
        /// Creates an entry for an unmatched card. When the event asks for personal data, the user
        /// either picks an existing entry without results (AAssignCard) or registers a new
        /// competitor (AEditCompetitor), and the outcome comes back through OnActivityResult.
        /// Otherwise an entry is built from the card, inserted and linked right away.
        /// </summary>
        private void CreateNewEntryRecord(CardDataRecord cardDataRecord)
        {

            if (EventManager.EventRecord.EventSettings.AskForPersonalData)
            {
                // Counts the event's entries without result data that implement IPersonalRecord;
                // only whether the count is above zero is used.
                var records = EventDatabase.GetAllEntryRecords(EventManager.EventId)
                    .Where(x => !x.ResultData.HasResultData)
                    .OfType<IPersonalRecord>().ToList();

                if (records.Count > 0)
                {
                    OpenActivityToAssignCard(cardDataRecord);
                }
                else
                {
                    OpenActivityToRegisterNewCompetitor(cardDataRecord);
                }
            }
            else
            {
                SportidentCard card = cardDataRecord.RawCardData.SportidentCard;
                var entryRecord = EventManager.Activities.CreateEntryRecordFromCard(card, false);
                EventDatabase.InsertEntryRecord(entryRecord);
                LinkCardDataRecordToExistingEntryRecordAndAssignClass(entryRecord, cardDataRecord);
            }
        }

        /// <summary>
        /// Links card data to an entry, always taking the card number from the card. If a class can
        /// be assigned, it evaluates and saves the result, prints if auto-print is on, refreshes
        /// that class's result list and shows the result dialog. Otherwise it saves the link and
        /// opens the editor so the user can set the class.
        /// </summary>
        private void LinkCardDataRecordToExistingEntryRecordAndAssignClass(EntryRecord entryRecord, CardDataRecord cardDataRecord)
        {
            // These changes are made on the object in memory and reach the database through
            // UpdateEntryRecord in either branch below.
            entryRecord.ResultData.CardDataRecordId = cardDataRecord.Id;

            //  In case readout from card - reader, set always cardnumber from card even if already card number entered
            entryRecord.CardNumber = cardDataRecord.RawCardData.SportidentCard.Siid;

            //  Search for class fitting for this card
            EventManager.Activities.AssignClassByCardDataRecordCreateNewIfNecessary(entryRecord, cardDataRecord);

            if (entryRecord.ClassId != Class.UNASSIGNED_CLASS_ID)
            {
                // Calculate result
                EventManager.Evaluation.EvaluateIndividualResult(entryRecord);
                // Saved after evaluation, so the stored record carries the computed result.
                EventDatabase.UpdateEntryRecord(entryRecord);

                if (AppManager.Settings.AutoPrintSplitTimes)
                {
                    EventManager.Activities.StartPrintIndividualResultThread(Parent, entryRecord);
                }
                EventManager.Results.UpdateResultList(entryRecord.ClassId);

                // The dialog builds views, so it is posted to the UI thread; this method may run
                // on the card-reading thread.
                TryToRunOnUiThread(() => { ShowCardReadoutDialog(entryRecord); });
            }
            else
            {
                /// We have not happened a class yet
                /// Assign the readout to the entry record and assign a class after the user edits the entry info
                EventDatabase.UpdateEntryRecord(entryRecord);
                OpenActivityToEditExistingCompetitor(entryRecord.Id);
            }
        }

        /// <summary>
        /// Opens the card assignment screen with the card data id; the chosen entry comes back
        /// under SELECT_CARD_REQUEST.
        /// </summary>
        private void OpenActivityToAssignCard(CardDataRecord rawCardData)
        {
            TryToRunOnUiThread(
                () =>
                {
                    var intent = new Intent();
                    intent.SetClass(Context, typeof(AAssignCard));
                    intent.PutExtra("CardDataRecordId", rawCardData.Id.ToByteArray());

                    // SingleTop keeps an instance already at the top of the stack from being
                    // started a second time.
                    intent.SetFlags(ActivityFlags.SingleTop);

                    StartActivityForResult(intent, SELECT_CARD_REQUEST);
                }
            );
        }

        /// <summary>
        /// Opens the competitor editor for a new registration and passes the card data id under two
        /// extra names; the saved entry id comes back under SAVE_COMPETITOR_REQUEST.
        /// </summary>
        private void OpenActivityToRegisterNewCompetitor(CardDataRecord rawCardData)
        {
            TryToRunOnUiThread(
                () =>
                {
                    var intent = new Intent();
                    intent.SetClass(Context, typeof(AEditCompetitor));
                    intent.PutExtra("RawCardDataId", rawCardData.Id.ToByteArray());
                    intent.PutExtra("CardDataRecordId", rawCardData.Id.ToByteArray());
                    intent.SetFlags(ActivityFlags.SingleTop);
                    StartActivityForResult(intent, SAVE_COMPETITOR_REQUEST);
                }
            );
        }

        /// <summary>
        /// Opens the editor for an existing entry without asking for a result, so no dialog follows
        /// when the editor closes.
        /// </summary>
        private void OpenActivityToEditExistingCompetitor(Guid entryRecordId)
        {
            TryToRunOnUiThread(
                () =>
                {
                    var intent = new Intent();
                    intent.SetClass(Context, typeof(AEditCompetitor));
                    intent.PutExtra("EntryRecordId", entryRecordId.ToByteArray());
                    intent.SetFlags(ActivityFlags.SingleTop);
                    StartActivity(intent);
                }
            );
        }

        #endregion


        /// <summary>
        /// Prints the individual result of the entry whose print button was tapped, identified by
        /// entry record id.
        /// </summary>
        private void _listAdapter_PrintButtonClick(object sender, Guid id)
        {
            EventManager.Activities.StartPrintIndividualResultThread(Parent, id);
        }

        private void _listAdapter_EditButtonClick(object sender, Guid id)
        {
            OpenActivityToEditExistingCompetitor(id);
        }



        /// <summary>
        /// Once bound, it listens for device setup changes (with a single subscription) and makes a
        /// first attempt right away, without waiting for the next change.
        /// </summary>
        private void AfterBoundToService()
        {
            if (Parent == null || !Parent.CheckIfBound()) return;
            Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SetupStateChanged -= CommunicationExtension_SetupStateChanged;
            Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SetupStateChanged += CommunicationExtension_SetupStateChanged;

            PerformNewConnectionAttempt();
        }

        /// <summary>
        /// Every setup state change runs the whole connection check again.
        /// </summary>
        private void CommunicationExtension_SetupStateChanged(object sender, CommunicationExtension.SetupStateChangedEventArgs e)
        {
            PerformNewConnectionAttempt();
        }

        /// <summary>
        /// Moves towards readout mode based on the device setup state, but only while the fragment
        /// is selected and the service is bound. Disconnected and Connecting only set a status
        /// label. Connected enters readout when the product family is supported and a readout
        /// configuration exists. A supported device in the wrong mode shows a warning and may offer
        /// a configuration change, and an unsupported device shows that no connection is possible.
        /// Any other state does nothing.
        /// </summary>
        private void PerformNewConnectionAttempt()
        {
            if (!_selected) return;

            if (Parent == null || !Parent.CheckIfBound()) return;
            // Checks that the device is awake; the result is not used here.
            Parent.CheckIfDeviceIsAwakeNowIfConnected();

            switch (Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.GetSetupState())
            {
                case CommunicationExtension.DeviceSetupState.Disconnected:

                    SetLabel(Resource.String.status_disconnected);

                    break;

                case CommunicationExtension.DeviceSetupState.Connected:

                    if (Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.GetIsSupportedProductFamily(SupportedProductFamily.AllExceptSrrDongles))
                    {
                        if (Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.GetHasValidConfigurationForMode(CommunicationMode.ReadCards))
                        {
                            SetModeToReadout();
                        }
                        else
                        {
                            SetLabel(Resource.String.statusWrongModeIsActive);

                            var devices = Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.GetDevices();
                            // The proposal needs exactly one device; with none or several, only
                            // the wrong-mode label is shown.
                            if (devices.Length == 1)
                            {
                                if (!_askedForDeviceConfigurationChange)
                                {
                                    _askedForDeviceConfigurationChange = true;
                                    ShowProposeDeviceConfigurationChangeDialog(devices[0].SportidentDevice);
                                }
                            }
                        }
                    }
                    else
                    {
                        SetLabel(Resource.String.connectionNotPossible);
                    }

                    break;

                case CommunicationExtension.DeviceSetupState.Connecting:

                    SetLabel(Resource.String.statusConnecting);

                    break;
            }
        }

        /// <summary>
        /// Sets the status text, empties the bar and chooses green tints for a ready state or gray
        /// otherwise. It returns false without doing anything when the fragment is detached, and
        /// true once the update has been posted. No caller here uses the return value.
        /// </summary>
        private bool SetLabel(int stringResourceId, bool green = false)
        {
            if (!IsAdded)
            {
                return false;
            }

            TryToRunOnUiThread(
                () =>
                {
                    _pbReadout.Progress = 0;
                    _tvStatusReadout.Text = Resources.GetString(stringResourceId);

                    if (green)
                    {
                        _pbReadout.ProgressTintList = Android.Support.V4.Content.ContextCompat.GetColorStateList(Context, Resource.Color.my_green);
                        _pbReadout.ProgressBackgroundTintList = Android.Support.V4.Content.ContextCompat.GetColorStateList(Context, Resource.Color.my_green_dark);
                    }
                    else
                    {
                        _pbReadout.ProgressTintList = ColorStateList.ValueOf(Color.DarkGray);
                        _pbReadout.ProgressBackgroundTintList = ColorStateList.ValueOf(Color.Gray);
                    }
                }
            );
            return true;
        }

        /// <summary>
        /// Attaches the five card event handlers (removed first, so no doubles) and asks the device
        /// for readout mode. The ready label appears only when SetModeReadout succeeds.
        /// </summary>
        private void SetModeToReadout()
        {
            if (Parent == null || !Parent.CheckIfBound()) return;

            if (_isReadout)
            {
                return;
            }
            Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardIn -= Se_SiCardIn;
            Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardIn += Se_SiCardIn;

            Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardOut -= CommunicationExtend_SiCardOut;
            Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardOut += CommunicationExtend_SiCardOut;

            Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardReadProgressChange -= Se_SiCardReadProgressChange;
            Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardReadProgressChange += Se_SiCardReadProgressChange;

            Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardReadFailed -= CommunicationExtend_SiCardReadFailed;
            Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardReadFailed += CommunicationExtend_SiCardReadFailed;

            Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardReadCompleteGetCard -= Se_SiCardReadCompleteGetCard;
            Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardReadCompleteGetCard += Se_SiCardReadCompleteGetCard;

            if (Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SetModeReadout())
            {
                SetLabel(Resource.String.strREADY, true);
            }
            // Set even when the mode request failed, so later attempts return early until
            // OnSelected or SetModeToNone clears it.
            _isReadout = true;
        }

        /// <summary>
        /// Detaches the setup and card handlers and puts the device into mode none. The status
        /// label is green only if the device is connected and has a valid readout configuration,
        /// and the flag is cleared so a later selection subscribes again.
        /// </summary>
        private void SetModeToNone()
        {
            if (Parent == null || !Parent.CheckIfBound()) return;

            Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SetupStateChanged -= CommunicationExtension_SetupStateChanged;

            Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardIn -= Se_SiCardIn;
            Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardOut -= CommunicationExtend_SiCardOut;
            Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardReadProgressChange -= Se_SiCardReadProgressChange;
            Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardReadFailed -= CommunicationExtend_SiCardReadFailed;
            Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardReadCompleteGetCard -= Se_SiCardReadCompleteGetCard;

            Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.SetModeNone();

            bool green = false;
            if (Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.GetSetupState() ==
                CommunicationExtension.DeviceSetupState.Connected && Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.GetHasValidConfigurationForMode(CommunicationMode.ReadCards))
            {
                green = true;
            }
            SetLabel(Resource.String.statusKorrekt, green);
            _isReadout = false;
        }

        /// <summary>
        /// Tapping the bar offers the configuration change when the device is awake and connected,
        /// belongs to a supported family, lacks a readout configuration and is the only device.
        /// Unlike the automatic proposal, this is not limited to once per fragment.
        /// </summary>
        private void _pbReadout_Click(object sender, EventArgs e)
        {
            if (Parent == null || !Parent.CheckIfBound()) return;

            // && stops at the first false condition, so the wake check always runs first and the
            // other checks only when it passes.
            if (Parent.CheckIfDeviceIsAwakeNowIfConnected() &&
                Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.GetSetupState() == CommunicationExtension.DeviceSetupState.Connected &&
                Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.GetIsSupportedProductFamily(SupportedProductFamily.AllExceptSrrDongles) &&
                !Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.GetHasValidConfigurationForMode(CommunicationMode.ReadCards))
            {
                var devices = Parent._backgroundServiceHelper.BackgroundService.CommunicationExtension.GetDevices();
                if (devices.Length == 1)
                {
                    ShowChangeDeviceConfigurationDialog(devices[0].SportidentDevice);
                }
            }
        }



        /// <summary>
        /// Shows the parent's proposal dialog; accepting it leads to the confirmation dialog for
        /// this device.
        /// </summary>
        private void ShowProposeDeviceConfigurationChangeDialog(SportidentDevice device)
        {
            Parent.ShowProposeDeviceConfigurationChangeDialogForBothModes(() => { ShowChangeDeviceConfigurationDialog(device); });
        }

        /// <summary>
        /// Confirming starts the configuration change.
        /// </summary>
        private void ShowChangeDeviceConfigurationDialog(SportidentDevice device)
        {
            Parent.ShowConfirmDeviceConfigurationChangeDialogToReadout(device, () => { ChangeDeviceConfiguration(); });
        }

        /// <summary>
        /// Starts the background service with a flag asking it to switch the device to readout; the
        /// label shows the connect-device prompt while that runs.
        /// </summary>
        private void ChangeDeviceConfiguration()
        {
            var intent = new Intent();
            intent.PutExtra("CHANGE_DEVICE_OPERATING_MODE_READOUT_FLAG", true);
            BackgroundServiceHelper.StartService(Parent, intent);

            SetLabel(Resource.String.strCONNECT_DEVICE);
        }

        /// <summary>
        /// Shows a short result dialog for an entry: card number, rental note, name, class and
        /// result text, with a check on green when the status is OK and a cross on red otherwise. A
        /// tap closes it early, and it closes itself after CARD_READOUT_DIALOG_DELAY_MS. If Parent
        /// is null, nothing is shown.
        /// </summary>
        public void ShowCardReadoutDialog(EntryRecord entryRecord)
        {
            if (Parent == null) return;

            //  Dialog to display information that the clicker is correct finished
            var handler = new Handler();
            // Handler() above uses the calling thread's looper; every call in this class reaches
            // here on the UI thread, either through TryToRunOnUiThread or from OnActivityResult.
            var dlgAlert = new Android.Support.V7.App.AlertDialog.Builder(Parent).Create();
            View view = Parent.LayoutInflater.Inflate(Resource.Layout.card_readout_dialog, null);

            var llBackground = view.FindViewById<LinearLayout>(Resource.Id.LinearLayoutBackground);
            var ivImage = view.FindViewById<ImageView>(Resource.Id.ImageViewResultState);
            var tvCardNumber = view.FindViewById<TextView>(Resource.Id.TextViewCardNumber);
            var tvRentalCardInfo = view.FindViewById<TextView>(Resource.Id.TextViewRentalCardInfo);
            var tvCompetitorName = view.FindViewById<TextView>(Resource.Id.TextViewCompetitorName);
            var tvClass = view.FindViewById<TextView>(Resource.Id.TextViewClass);
            var tvStatus = view.FindViewById<TextView>(Resource.Id.TextViewResultString);

            tvCardNumber.Text = entryRecord.CardNumber;
            // The rental note appears only for card numbers that StaticDatabase reports as rental
            // cards.
            if (StaticDatabase.IsRentalCard(entryRecord.CardNumber))
            {
                tvRentalCardInfo.Visibility = ViewStates.Visible;
            }
            else
            {
                tvRentalCardInfo.Visibility = ViewStates.Gone;
            }

            tvCompetitorName.Text = entryRecord.FullName;
            tvClass.Text = EventManager.Classes.GetClassName(entryRecord.ClassId);
            tvStatus.Text = EventManager.Results.GetResultString(entryRecord);

            if (entryRecord.ResultStatus == ResultStatus.OK)
            {
                ivImage.SetImageResource(Resource.Mipmap.ic_check_circle_white_36dp);
                llBackground.SetBackgroundColor(new Color(ContextCompat.GetColor(Parent, Resource.Color.my_green_dark)));
            }
            else
            {
                ivImage.SetImageResource(Resource.Mipmap.ic_clear_white_36dp);
                llBackground.SetBackgroundColor(new Color(ContextCompat.GetColor(Parent, Resource.Color.my_red)));
            }

            dlgAlert.SetCancelable(true);
            dlgAlert.SetView(view);

            // If the activity is finishing, the method returns before the tap handler and the
            // delayed dismissal are set up.
            if (!Parent.IsFinishing)
            {
                dlgAlert.Show();
            }
            else
            {
                return;
            }

            view.Click += (s, e) =>
            {
                dlgAlert.Dismiss();
            };

            // Local function posted to the handler, so the dialog closes after 3000 ms even when
            // the user does not tap it.
            void Action() => dlgAlert.Dismiss();
            handler.PostDelayed(Action, CARD_READOUT_DIALOG_DELAY_MS);
        }
    }
}
