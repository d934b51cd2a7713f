/*
 * Lets the user review and hand-edit one competitor's punch times, then return the changed result
 * to the calling screen. InitializeUI reads the runner, card number, class id and serialized
 * CompetitorResultData from the intent, resolves class, course and first course section, and fills
 * a ListAdapterEditSplitTimes. Row edits and deletions go through the adapter, after which
 * UpdateResultDataBasedOnCurrentList rebuilds a SportidentCard from the visible rows and stores it
 * as CardDataOverride. The two flags record whether anything changed, and the menu's done action
 * serializes _resultData back only when _resultDataEdited is set. Reset and delete buttons
 * recompute SplitTimes through EventManager.Evaluation and rebuild the list.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using MiniReader.Adapters;
using MiniReader.Application;
using MiniReader.Application.Event;
using MiniReader.Dialogs;
using MiniReader.Entities.Event;
using SPORTident;
using System;
using System.Collections.Generic;

namespace MiniReader.Activities
{
    [Activity(Label = "@string/aest_title", 
        ScreenOrientation = ScreenOrientation.Locked, LaunchMode = LaunchMode.SingleTask)]
    public class AEditSplitTimes : ActivityBaseClass
    {
        public const string TAG = "AEditSplitTimes";

        /// <summary>
        /// Parsed from the 16-byte "EntryRecord.ClassId" extra; Guid's byte-array constructor
        /// throws if the array is not 16 bytes long.
        /// </summary>
        private Guid _classId;
        private Class _class;
        private Course _course;
        private CourseSection _courseSection;
        /// <summary>
        /// Card number from the intent; it becomes the Siid of the rebuilt SportidentCard and fills
        /// the delete dialog's message.
        /// </summary>
        private string _cardNumber;
        /// <summary>
        /// Working copy of the competitor's result. Every edit on this screen mutates it, and it is
        /// serialized back to the caller on done.
        /// </summary>
        private CompetitorResultData _resultData;
        /// <summary>
        /// Set by any change that should be returned to the caller; OnOptionsItemSelected only
        /// returns Result.Ok when this is true.
        /// </summary>
        private bool _resultDataEdited = false;
        /// <summary>
        /// Set only by changes to punches that belong in card data; when false,
        /// UpdateResultDataBasedOnCurrentList leaves CardDataOverride untouched.
        /// </summary>
        private bool _splitTimesEdited = false;

        private ListView _listControl;
        private ListAdapterEditSplitTimes _listAdapter;
        private Button _btnResetToCardData;
        private Button _btnDeleteCardData;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetTheme(Resource.Style.AppThemeGreen_NoActionBar);

            SetContentView(Resource.Layout.editsplittimes);

            var toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.abc_ic_ab_back_material);
            SetActivityTitle(Resource.String.aest_activityTitle);

            DisplayMetrics metrics = new DisplayMetrics();
            WindowManager.DefaultDisplay.GetRealMetrics(metrics);

            InitializeUI();
        }

        private void InitializeUI()
        {
            // get intent extras
            var runnerName = Intent.GetStringExtra("EntryRecord.FullName");
            _cardNumber = Intent.GetStringExtra("EntryRecord.CardNumber");
            // Class, course and course section are resolved in sequence; if the class or course is
            // missing, the section stays null and an empty result yields only start and finish
            // rows.
            _classId = new Guid(Intent.GetByteArrayExtra("EntryRecord.ClassId"));
            byte[] serializedResultData = Intent.GetByteArrayExtra("EntryRecord.SerializedResultData");
            _resultData = Entities.Record.DeserializeObjectFromByteArray<CompetitorResultData>(serializedResultData);

            var className = EventManager.Classes.GetClassName(_classId);
            _class = EventManager.GetClass(_classId);
            if (_class != null)
            {
                _course = EventManager.GetCourse(_class.CourseId);
            }
            if (_course != null)
            {
                // Only the first section of the default variant is used to build the template of
                // expected controls.
                EventManager.EventRecord.ClassCourseData.CourseSections.TryGetValue(_course.DefaultCourseVariant.SectionIds[0], out _courseSection);
            }

            // set texteditors
            FindViewById<TextView>(Resource.Id.aest_tef_name).Text = runnerName;
            FindViewById<TextView>(Resource.Id.aest_tef_class).Text = className;

            // listview
            _listControl = FindViewById<ListView>(Resource.Id.aest_listView);
            // Removing before adding keeps the handler from being attached twice if this setup
            // runs again on the same view.
            _listControl.ItemClick -= Finfos_ListEditControl;
            _listControl.ItemClick += Finfos_ListEditControl;


            // list adapter and data
            List<SplitTime> data = CreateSplitTimesList(_resultData.SplitTimes);
            _listAdapter = new ListAdapterEditSplitTimes(this, data);
            _listAdapter.DeleteButtonClicked -= Finfos_ImageViewDeletedControl;
            _listAdapter.DeleteButtonClicked += Finfos_ImageViewDeletedControl;
            _listAdapter.EditButtonClicked -= Finfos_ImageViewEditControl;
            _listAdapter.EditButtonClicked += Finfos_ImageViewEditControl;
            _listControl.Adapter = _listAdapter;

            // buttons
            _btnResetToCardData = FindViewById<Button>(Resource.Id.aest_button_resetToCardData);
            _btnResetToCardData.Click -= _btn_resetToCardData_Click;
            _btnResetToCardData.Click += _btn_resetToCardData_Click;
            // Without raw card data there is nothing to reset to, so the button gets the
            // alternative label from aest_button_backToStartlist.
            if (!_resultData.HasRawCardData)
            {
                _btnResetToCardData.Text = this.Resources.GetString(Resource.String.aest_button_backToStartlist);
            }

            _btnDeleteCardData = FindViewById<Button>(Resource.Id.aest_button_deleteCardData);
            _btnDeleteCardData.Click -= _btn_deleteCardData_Click;
            _btnDeleteCardData.Click += _btn_deleteCardData_Click;

            UpdateUI();
            UpdateListUI();
        }

        /// <summary>
        /// Reset is enabled only while a manual override exists. Delete is enabled only while the
        /// result still points at a card data record.
        /// </summary>
        private void UpdateUI()
        {
            _btnResetToCardData.Enabled = _resultData.CardDataOverride != null;
            _btnDeleteCardData.Enabled = _resultData.CardDataRecordId != Guid.Empty;
        }

        /// <summary>
        /// Builds a new adapter from _resultData.SplitTimes instead of updating the old one, so the
        /// list always matches the freshly recalculated times.
        /// </summary>
        private void UpdateListUI()
        {
            List<SplitTime> data = CreateSplitTimesList(_resultData.SplitTimes);
            _listAdapter = new ListAdapterEditSplitTimes(this, data);
            _listAdapter.DeleteButtonClicked -= Finfos_ImageViewDeletedControl;
            _listAdapter.DeleteButtonClicked += Finfos_ImageViewDeletedControl;
            _listAdapter.EditButtonClicked -= Finfos_ImageViewEditControl;
            _listAdapter.EditButtonClicked += Finfos_ImageViewEditControl;
            _listControl.Adapter = _listAdapter;
        }

        /// <summary>
        /// Drops the manual override and lets Evaluation recompute split times from the remaining
        /// result data, class and course. Both flags are set so the caller receives the change.
        /// </summary>
        private void _btn_resetToCardData_Click(object sender, EventArgs e)
        {
            _resultData.CardDataOverride = null;
            _resultData.SplitTimes = EventManager.Evaluation.CalculateAndGetSplitTimes(_resultData, _class, _course);

            _resultDataEdited = true;
            _splitTimesEdited = true;

            UpdateUI();
            UpdateListUI();
        }

        /// <summary>
        /// Picks the confirmation text by whether a manual override exists; both messages are
        /// formatted with the card number.
        /// </summary>
        private void _btn_deleteCardData_Click(object sender, EventArgs e)
        {
            if (_resultData.CardDataOverride != null)
            {
                ShowDeleteCardDataConfirmationDialog(
                    string.Format(this.GetString(Resource.String.aest_button_deleteCardData_messageOverride), _cardNumber),
                    this.GetString(Resource.String.aest_button_deleteCardData_title));
            }
            else
            {
                ShowDeleteCardDataConfirmationDialog(
                    string.Format(this.GetString(Resource.String.aest_button_deleteCardData_messageNoOverride), _cardNumber),
                    this.GetString(Resource.String.aest_button_deleteCardData_title));
            }
        }

        private void ShowDeleteCardDataConfirmationDialog(string message, string title)
        {
            // Runs only when the user confirms. It unlinks the card record and the override, then
            // recalculates times, which leaves the course template if SplitTimes comes back null.
            ShowConfirmCancelDialog(message, title, new Action(() => {
                _resultData.CardDataRecordId = Guid.Empty;
                _resultData.CardDataOverride = null;
                _resultData.SplitTimes = EventManager.Evaluation.CalculateAndGetSplitTimes(_resultData, _class, _course);

                _resultDataEdited = true;
                _splitTimesEdited = true;

                UpdateUI();
                UpdateListUI();
            }));
        }

        /// <summary>
        /// A null array, for a runner without readout, falls back to a template of missing times
        /// built from the course section.
        /// </summary>
        private List<SplitTime> CreateSplitTimesList(SplitTime[] splitTimes)
        {
            if (splitTimes == null)
            {
                return CreateSplitTimesListFromCourseSection(_courseSection);
            }
            else
            {
                return CreateSplitTimesListFromSplitTimes(splitTimes);
            }
        }

        private List<SplitTime> CreateSplitTimesListFromSplitTimes(SplitTime[] splitTimes)
        {
            if (splitTimes == null)
            {
                return CreateSplitTimesListFromCourseSection(null);
            }
            List<SplitTime> list = new List<SplitTime>();
            foreach (var splitTime in splitTimes)
            {
                // Clear and check punches are hidden, so list positions index only the start,
                // control and finish rows.
                if (!splitTime.IsClearPunch && !splitTime.IsCheckPunch)
                {
                    list.Add(splitTime);
                }
            }
            return list;
        }

        /// <summary>
        /// Produces all-missing rows: "STA", one row per control code numbered from 1, then "FIN".
        /// With two control codes, the result is four rows: STA, 1, 2 and FIN.
        /// </summary>
        private List<SplitTime> CreateSplitTimesListFromCourseSection(CourseSection courseSection)
        {
            List<SplitTime> list = new List<SplitTime>();
            list.Add(SplitTime.CreateMissingSplitTime("STA", ""));
            if (courseSection != null)
            {
                for (int i = 0; i < courseSection.ControlCodes.Length; i++)
                {
                    list.Add(SplitTime.CreateMissingSplitTime((i + 1).ToString(), courseSection.ControlCodes[i]));
                }
            }
            list.Add(SplitTime.CreateMissingSplitTime("FIN", ""));
            return list;
        }

        private void Finfos_ListEditControl(object sender, AdapterView.ItemClickEventArgs e)
        {
            EditControlClick(e.Position);
        }

        /// <summary>
        /// Extra punches not on the course are removed outright. Expected rows are replaced by a
        /// missing time that keeps the control number, code and source, so the course structure
        /// stays intact.
        /// </summary>
        private void Finfos_ImageViewDeletedControl(object sender, int position)
        {
            SplitTime splitTime = _listAdapter.SplitTimes[position];
            if (splitTime.Status == SplitTime.SplitTimeStatus.Additional)
            {
                _listAdapter.Remove(position);
            }
            else
            {
                SplitTime newSplitTime = SplitTime.CreateMissingSplitTime(splitTime.ControlNumber, splitTime.ControlCode);
                newSplitTime.Source = splitTime.Source;
                _listAdapter.Update(position, newSplitTime);
            }

            // Deleting always counts as a card-data edit, so the rebuilt card is stored as the new
            // override.
            _resultDataEdited = true;
            _splitTimesEdited = true;

            UpdateResultDataBasedOnCurrentList();
            UpdateUI();
        }

        private void Finfos_ImageViewEditControl(object sender, int position)
        {
            EditControlClick(position);
        }

        /// <summary>
        /// Mass-start rows come from the class and cannot be edited here.
        /// </summary>
        private void EditControlClick(int position)
        {
            SplitTime splitTime = _listAdapter.SplitTimes[position];
            if (splitTime.Source == SplitTime.SplitTimeSource.ClassMassStartTime)
            {
                return;
            }

            if (splitTime.Status == SplitTime.SplitTimeStatus.Missing)
            {
                // determine a good proposed time 
                DateTime proposedDateTime = EventManager.EventRecord.RaceData.ZeroTime;
                // The default proposal is the event's zero time, replaced by the first split after
                // start when one exists.
                SplitTime firstSplitTimeAfterStart = EventHelper.GetFirstSplitTimeAfterStart(_listAdapter.SplitTimes.ToArray());
                if (firstSplitTimeAfterStart != null)
                {
                    proposedDateTime = firstSplitTimeAfterStart.ClockTime;
                }
                // Walks upward from the row above the clicked one to the nearest row that has a
                // real clock time. For position 3, with row 2 missing and row 1 punched at 10:05,
                // the picker opens at 10:05.
                int n = position;
                while ((n = n - 1) >= 0)
                {
                    if (_listAdapter.SplitTimes[n].Status != SplitTime.SplitTimeStatus.Missing && 
                        _listAdapter.SplitTimes[n].ClockTime != DateTime.MinValue)
                    {
                        proposedDateTime = _listAdapter.SplitTimes[n].ClockTime;
                        break;
                    }
                }

                ShowTimePickerDialog(proposedDateTime, position);
            }
            else
            {
                // Rows that already have a time open the picker on that time.
                ShowTimePickerDialog(splitTime.ClockTime, position);
            }
        }

        private void ShowTimePickerDialog(DateTime proposedDateTime, int position)
        {
            var dialog = new DateTimePickerDialogBuilder(this) { SelectedDateTime = proposedDateTime };
            dialog.SetTitle(GetString(Resource.String.aest_button_editControlClick_title));
            dialog.SetCancelable(true);
            dialog.SetNegativeButton(this.Resources.GetString(Resource.String.core_button_cancel),
                new EventHandler<DialogClickEventArgs>((object s, DialogClickEventArgs a) => 
                {
                    dialog.Dispose();
                }));
            dialog.SetPositiveButton(this.Resources.GetString(Resource.String.core_button_ok),
                new EventHandler<DialogClickEventArgs>((object s, DialogClickEventArgs a) => 
                {
                    // user clicked on 'ok'
                    SplitTime oldSplitTime = _listAdapter.SplitTimes[position];
                    DateTime newControlTime = dialog.SelectedDateTime;
                    SplitTime newSplitTime = new SplitTime(oldSplitTime);
                    newSplitTime.ClockTime = newControlTime;
                    // Giving a missing row a time turns it into a regular OK punch.
                    if (newSplitTime.Status == SplitTime.SplitTimeStatus.Missing)
                    {
                        newSplitTime.Status = SplitTime.SplitTimeStatus.OK;
                    }
                    // Confirming with an unchanged time does nothing, so no flag is set and
                    // nothing is returned.
                    if (oldSplitTime.ClockTime != newSplitTime.ClockTime)
                    {
                        _resultDataEdited = true;
                        // Start-list, start-override, mass-start and finish-override times are
                        // stored in their own result fields rather than on the card. Changing them
                        // marks the result edited but does not by itself create a card override.
                        if (newSplitTime.Source != SplitTime.SplitTimeSource.StartTimeOverride &&
                            newSplitTime.Source != SplitTime.SplitTimeSource.StartList &&
                            newSplitTime.Source != SplitTime.SplitTimeSource.ClassMassStartTime &&
                            newSplitTime.Source != SplitTime.SplitTimeSource.FinishTimeOverride)
                        {
                            _splitTimesEdited = true;
                        }
                        _listAdapter.Update(position, newSplitTime);
                        UpdateResultDataBasedOnCurrentList();
                        UpdateUI();
                    }
                }));
            dialog.Show();
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.edit_splittimes_menu, menu);
            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Done returns the serialized result only after a real edit. Done without edits, and
            // every other item such as the back arrow, cancels and leaves the caller's data
            // unchanged.
            if (item.ItemId == Resource.Id.aest_action_done &&
                _resultDataEdited)
            {
                var intent = new Intent();
                intent.PutExtra("EntryRecord.SerializedResultData", Entities.Record.SerializeObjectToByteArray<CompetitorResultData>(_resultData));
                SetResult(Result.Ok, intent);
                Finish();
            }
            else
            {
                SetResult(Result.Canceled);
                OnBackPressed();
            }
            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Translates the current list back into result data. Non-missing start rows go to
        /// StartTimeOverride or StartListStartTime by source, except mass-start times, which are
        /// skipped; other start rows become the card's start punch. Finish overrides go to
        /// FinishTimeOverride, and other finish rows become the finish punch. All remaining rows
        /// become control punches in list order.
        /// </summary>
        private void UpdateResultDataBasedOnCurrentList()
        {
            SportidentCard sportidentCard = new SportidentCard();
            sportidentCard.Siid = _cardNumber;
            foreach (SplitTime splitTime in _listAdapter.SplitTimes)
            {
                if (splitTime.Status != SplitTime.SplitTimeStatus.Missing)
                {
                    if (splitTime.IsStartPunch)
                    {
                        if (splitTime.Source == SplitTime.SplitTimeSource.StartTimeOverride)
                        {
                            _resultData.StartTimeOverride = splitTime.ClockTime;
                        }
                        else if (splitTime.Source == SplitTime.SplitTimeSource.StartList)
                        {
                            _resultData.StartListStartTime = splitTime.ClockTime;
                        }
                        else if (splitTime.Source != SplitTime.SplitTimeSource.ClassMassStartTime)
                        {
                            sportidentCard.StartPunch.PunchDateTime = splitTime.ClockTime;
                        }
                    }
                    else if (splitTime.IsFinishPunch)
                    {
                        if (splitTime.Source == SplitTime.SplitTimeSource.FinishTimeOverride)
                        {
                            _resultData.FinishTimeOverride = splitTime.ClockTime;
                        }
                        else
                        {
                            sportidentCard.FinishPunch.PunchDateTime = splitTime.ClockTime;
                        }
                    }
                    else
                    {
                        uint uintControlCode;
                        // If the control code is not numeric, TryParse leaves the value at 0, and
                        // the punch is still added with code 0.
                        uint.TryParse(splitTime.ControlCode, out uintControlCode);
                        sportidentCard.ControlPunchList.Add(
                            new CardPunchData(uintControlCode, OperatingMode.Control, sportidentCard.Siid, splitTime.ClockTime));
                    }
                }
            }
            // The override fields above are written on every call, but the rebuilt card replaces
            // CardDataOverride only once a card-data edit has happened.
            if (_splitTimesEdited)
            {
                _resultData.CardDataOverride = new CardData() { SportidentCard = sportidentCard };
            }
        }
    }
}
