/*
 * Lets the user add a new class or edit an existing one, together with the course it uses, and
 * saves both into the event's class and course data. OnCreate reads an optional ClassId extra.
 * With an id, LoadForm fills the class fields, the course spinner and the course fields. Without
 * one, a free class name and an empty course are offered. The spinner chooses which course the
 * class uses, and editing any course field locks the spinner so the typed values are what get
 * saved. SubmitForm runs the validators in order, then SaveClassData writes the course, then the
 * class, then re-evaluates the class's entries. While the background service is bound, a card read
 * with punches fills the control codes field.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Support.Design.Widget;
using Android.Support.V7.Widget;
using Android.Text;
using Android.Views;
using Android.Widget;
using MiniReader.Adapters;
using MiniReader.Application;
using MiniReader.Application.Event;
using MiniReader.Dialogs;
using MiniReader.Entities.Event;
using MiniReader.Helpers;
using MiniReader.Services.Background;
using SPORTident;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;


namespace MiniReader.Activities
{
    /// <summary>
    /// The two ignore flags below gate the event handlers, so text or selections set by the code
    /// are not mistaken for user edits.
    /// </summary>
    [Activity(Label = "@string/aecou_addClassTitle", ScreenOrientation = ScreenOrientation.Locked, LaunchMode = LaunchMode.SingleTask)]
    public class AEditCourse : ActivityBaseClassWithService
    {
        public const string TAG = nameof(AEditCourse);

        #region Members

        /// <summary>
        /// Accepts groups of digits separated by ';', ',', '-' or a space, where each separator may
        /// be followed by more spaces, and trailing spaces are allowed. For example, "31, 32-33 34"
        /// matches. "31;;32" does not match, and neither does text with a leading space.
        /// </summary>
        private readonly Regex _regexControls = new Regex(@"^([0-9]+(;|,|-| ) *)*[0-9]+ *$");

        /// <summary>
        /// Guid.Empty means the class or course does not exist yet and is created on save.
        /// SaveClassData then stores the id it was given.
        /// </summary>
        private Guid _classId = Guid.Empty;
        private Guid _courseId = Guid.Empty;

        private EditText _etClassName;
        private EditText _etMassStartTime;
        private EditText _etCourseName;
        private EditText _etCourseLength;
        private EditText _etCourseClimb;
        private EditText _etCourseControls;

        /// <summary>
        /// Starts true so text written while the form is being filled does not lock the spinner.
        /// LoadCourseData sets it false after it writes the course fields.
        /// </summary>
        private bool _ignoreTextChangedEvent = true;

        private TextInputLayout _inputLayoutClassName;
        private TextInputLayout _inputLayoutCourseName;
        private TextInputLayout _inputLayoutCourseLength;
        private TextInputLayout _inputLayoutCourseClimb;
        private TextInputLayout _inputLayoutCourseControls;

        private TextView _tv_insertCardHint;
        private TextView _tv_insertCardStatus;

        private Spinner _spClassSelectedCourse;

        private ArrayAdapterWithHintItem _arrayAdapterSelectedCourse;
        /// <summary>
        /// While true, spinner selections are ignored. It is set false at the end of
        /// LoadSelectCourseSpinner and set true again by DisableSelectCourseSpinner.
        /// </summary>
        private bool _ignoreDropDownSelectEvent = true;

        /// <summary>
        /// Names as they were loaded, and null for a new class or course. They let an unchanged
        /// name pass the duplicate check instead of matching itself.
        /// </summary>
        private string _originalClassName;
        private string _originalCourseName;
        /// <summary>
        /// DateTime.MinValue means no mass start time is set. Every change goes through
        /// SetMassStartTime.
        /// </summary>
        private DateTime _massStartTime;

        /// <summary>
        /// Course ids in spinner order. The string list holds two fixed entries first, so spinner
        /// position p maps to _availableCoursesId[p - 2].
        /// </summary>
        private List<Guid> _availableCoursesId;
        private List<string> _availableCoursesString;

        /// <summary>
        /// The class name before the latest edit. It is compared with the course name to decide
        /// whether the course name still follows the class name.
        /// </summary>
        private string _previousClassName = string.Empty;

        #endregion

        #region AClassBaseClass 

        protected override void OnCreate(Bundle savedInstanceState)
        {
            Logger.Debug(TAG, nameof(OnCreate), "Begin");

            // Registered before base.OnCreate runs. The two methods are the handlers tied to the
            // OnStartOnStop subscription type.
            SetupLifecycleActions(SubscribeType.OnStartOnStop, AfterBoundToBackgroundService, BeforeUnboundFromBackgroundService);

            base.OnCreate(savedInstanceState);

            SetTheme(MiniReader.Resource.Style.MiniTheme_NoActionBar);
            SetContentView(MiniReader.Resource.Layout.teee_AEditCourse);

            var toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.round_clear_white_24dp);
            
            _etClassName = FindViewById<EditText>(Resource.Id.aecou_etClassName);
            _etClassName.TextChanged += _etClassName_TextChanged;
            _inputLayoutClassName = FindViewById<TextInputLayout>(Resource.Id.aecou_inputLayoutClassName);
            _spClassSelectedCourse = FindViewById<Spinner>(Resource.Id.aecou_spClassSelectedCourse);
            _etMassStartTime = FindViewById<EditText>(Resource.Id.aecou_etMassStartTime);
            _etMassStartTime.Click += _etMassStartTime_Click;

            _etCourseName = FindViewById<EditText>(Resource.Id.aecou_etCourseName);
            _etCourseName.TextChanged += _etCourseName_TextChanged;
            _etCourseLength = FindViewById<EditText>(Resource.Id.aecou_etCourseLength);
            _etCourseLength.TextChanged += _etCourseLength_TextChanged;
            _etCourseClimb = FindViewById<EditText>(Resource.Id.aecou_etCourseClimb);
            _etCourseClimb.TextChanged += _etCourseClimb_TextChanged;
            _etCourseControls = FindViewById<EditText>(Resource.Id.aecou_etCourseControls);
            _etCourseControls.TextChanged += _etCourseControls_TextChanged;

            _inputLayoutCourseName = FindViewById<TextInputLayout>(Resource.Id.aecou_inputLayoutCourseName);
            _inputLayoutCourseLength = FindViewById<TextInputLayout>(Resource.Id.aecou_inputLayoutCourseLength);
            _inputLayoutCourseClimb = FindViewById<TextInputLayout>(Resource.Id.aecou_inputLayoutCourseClimb);
            _inputLayoutCourseControls = FindViewById<TextInputLayout>(Resource.Id.aecou_inputLayoutCourseControls);

            _tv_insertCardHint = FindViewById<TextView>(Resource.Id.aeccl_tv_insertCardHint);
            _tv_insertCardStatus = FindViewById<TextView>(Resource.Id.aeccl_tv_insertCardStatus);
            // The insert-card hint stays hidden until the reader reports a Connected setup state.
            _tv_insertCardHint.Visibility = ViewStates.Gone;

            // The class id arrives as the 16 bytes of a Guid, and a missing extra means a new
            // class. A byte array of any other length makes the Guid constructor throw.
            _classId = Intent.GetByteArrayExtra("ClassId") == null ? Guid.Empty : new Guid(Intent.GetByteArrayExtra("ClassId"));

            if (_classId != Guid.Empty)
            {
                SetActivityTitle(Resource.String.aeccl_headerEditClass);
                LoadForm();
                return;
            }

            SetActivityTitle(Resource.String.aeccl_addNewClassTitle);
            // Setting the name fires _etClassName_TextChanged, which copies it into the
            // still-empty course name. Position 1 is then preselected, and the spinner handler
            // treats it as a new course.
            _etClassName.Text = EventManager.Classes.GetValidNameForNewClass();
            LoadSelectCourseSpinner(Guid.Empty);
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.menu_edit, menu);

            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Save validates and writes. Every other item, including the home/up button, leaves
            // the screen the same way the back key does.
            switch (item.ItemId)
            {
                case Resource.Id.action_save:
                    SubmitForm();
                    break;
                default:
                    base.OnBackPressed();
                    break;
            }

            return base.OnOptionsItemSelected(item);
        }
        #endregion

        #region Private methods

        private void CloseCourseActivity()
        {
            Finish();
        }

        private void SubmitForm()
        {
            // The conditions stop at the first failing validator, so only that field shows an
            // error and takes focus.
            if (!ValidateClassName() || !ValidateCourseName() || !ValidateCourseLength() || !ValidateCourseClimb() ||
                !ValidateCourseControls())
            {
                return;
            }

            SaveClassData();
        }

        /// <summary>
        /// Reads the class by id and remembers its name for the duplicate check. It then builds the
        /// spinner and the course fields from the class's CourseId. Any exception while reading is
        /// shown as a toast, and the form may be left partly filled.
        /// </summary>
        private void LoadForm()
        {
            try
            {
                Class tempClass = EventManager.EventRecord.ClassCourseData.Classes[_classId];

                _originalClassName = tempClass.Name;
                _etClassName.Text = tempClass.Name;
                _courseId = tempClass.CourseId;
                 SetMassStartTime(tempClass.MassStartTime);
                LoadSelectCourseSpinner(_courseId);
                LoadCourseData();

                return;
            }
            catch (Exception ex)
            {
                ShowToast(Resources.GetString(Resource.String.l_databaseReadError) + ex.Message);
            }
        }

        private void ClearMassStartTime()
        {
            SetMassStartTime(DateTime.MinValue);
        }

        /// <summary>
        /// Updates both the value used on save and the displayed text, so the two always match.
        /// </summary>
        private void SetMassStartTime(DateTime massStartTime)
        {
            _massStartTime = massStartTime;
            _etMassStartTime.Text = TimeHelper.GetTimeString(massStartTime, false);
        }
        /// <summary>
        /// Fills the course fields from _courseId while _ignoreTextChangedEvent is raised, so these
        /// writes do not count as user edits. Only the first section of the default variant
        /// supplies length, climb and controls; codes 31, 32 and 33 become "31;32;33". If the
        /// course or that section cannot be found, the fields stay unchanged and a read-error toast
        /// appears.
        /// </summary>
        private void LoadCourseData()
        {
            if (_courseId == Guid.Empty)
            {
                _ignoreTextChangedEvent = true;
                _etCourseName.Text = EventManager.Classes.GetValidNameForNewCourse();
                _etCourseLength.Text = "";
                _etCourseClimb.Text = "";
                _etCourseControls.Text = "";
                _ignoreTextChangedEvent = false;
                return;
            }
            if (EventManager.EventRecord.ClassCourseData.Courses.TryGetValue(_courseId, out Course tempCourse) &&
                EventManager.EventRecord.ClassCourseData.CourseSections.TryGetValue(tempCourse.DefaultCourseVariant.SectionIds[0], out CourseSection tempCourseSection))
            {
                _ignoreTextChangedEvent = true;
                _originalCourseName = tempCourse.Name;
                _etCourseName.Text = tempCourse.Name;
                _etCourseLength.Text = tempCourseSection.LengthMeters.ToString();
                _etCourseClimb.Text = tempCourseSection.ClimbMeters.ToString();
                _etCourseControls.Text = string.Join(";", tempCourseSection.ControlCodes);
                _ignoreTextChangedEvent = false;
                return;
            }

            Logger.Warn(TAG, "LoadDefaultCourseVariant", "course not loaded");
            ShowToast(Resources.GetString(Resource.String.l_databaseReadError));
        }

        private void _etMassStartTime_Click(object sender, EventArgs e)
        {
            SelectMassStartTime();
        }

        private void SelectMassStartTime()
        {
            var raceZeroTime = EventManager.EventRecord.RaceData.ZeroTime;
            // The picker opens on the current mass start time, or on the race zero time if none is
            // set.
            var selectedDateTime = _massStartTime != DateTime.MinValue ? _massStartTime : raceZeroTime;

            var dialog = new DateTimePickerDialogBuilder(this) { SelectedDateTime = selectedDateTime };
            dialog.SetTitle(GetString(Resource.String.aecou_massStartTime));
            dialog.SetCancelable(true);
            // Clear resets the time to DateTime.MinValue and OK stores the picked value.
            // Cancelling the dialog keeps the old value.
            dialog.SetNegativeButton(GetString(Resource.String.l_clear), (s, a) => ClearMassStartTime());
            dialog.SetPositiveButton(GetString(Resource.String.l_okay), (s, a) => SetMassStartTime(dialog.SelectedDateTime));
            dialog.Show();
        }

        /// <summary>
        /// Rebuilds the spinner list: two fixed strings at positions 0 and 1, then every course
        /// whose default variant has at least one section id and whose first section exists in
        /// CourseSections. LoadCourseData and SaveClassData both rely on that same first-section
        /// lookup.
        /// </summary>
        private void LoadSelectCourseSpinner(Guid selectedCourse)
        {
            _availableCoursesId = new List<Guid>();
            _availableCoursesString = new List<string>() { Resources.GetString(Resource.String.l_createNewCourse), Resources.GetString(Resource.String.l_editCourse) };

            foreach (var tempCourse in EventManager.EventRecord.ClassCourseData.Courses)
            {
                if (tempCourse.Value.DefaultCourseVariant != null
                    && tempCourse.Value.DefaultCourseVariant.SectionIds != null
                    && tempCourse.Value.DefaultCourseVariant.SectionIds.Length != 0
                    && EventManager.EventRecord.ClassCourseData.CourseSections.TryGetValue(tempCourse.Value.DefaultCourseVariant.SectionIds[0], out CourseSection temSection))
                {
                    _availableCoursesId.Add(tempCourse.Key);
                    _availableCoursesString.Add(tempCourse.Value.Name);
                }
            }

            _arrayAdapterSelectedCourse = new ArrayAdapterWithHintItem(this, 
                                                                       MiniReader.Resource.Layout.spinner_item_with_headline, 
                                                                       _availableCoursesString);
            _arrayAdapterSelectedCourse.SetDropDownViewResource(Resource.Layout.support_simple_spinner_dropdown_item);
            _spClassSelectedCourse.Adapter = _arrayAdapterSelectedCourse;

            // select
            if (selectedCourse != Guid.Empty)
            {
                // The final selection is index + 2. A course found at list index 3 ends on
                // position 5, and a course not in the list (index -1) ends on position 1.
                var index = _availableCoursesId.FindIndex(id => id == selectedCourse);
                if (index <= 0)
                {
                    _spClassSelectedCourse.SetSelection(1);
                }
                _spClassSelectedCourse.SetSelection(index + 2);
            }
            else
            {
                _spClassSelectedCourse.SetSelection(1);
            }

            // Removing each handler before adding it keeps a single subscription if this method
            // runs more than once.
            _spClassSelectedCourse.Touch -= _spSelectedCourse_Touch;
            _spClassSelectedCourse.Touch += _spSelectedCourse_Touch;
            _spClassSelectedCourse.ItemSelected -= _spSelectedCourse_ItemSelected;
            _spClassSelectedCourse.ItemSelected += _spSelectedCourse_ItemSelected;
            _ignoreDropDownSelectEvent = false;
        }

        /// <summary>
        /// Called after the name of an existing course is edited. The handlers are detached and the
        /// list is replaced by one item showing the typed name, so the spinner shows the edited
        /// course and cannot switch away from it.
        /// </summary>
        private void SetCourseSpinnerToCurrentCourse()
        {
            _spClassSelectedCourse.Touch -= _spSelectedCourse_Touch;
            _spClassSelectedCourse.ItemSelected -= _spSelectedCourse_ItemSelected;

            _arrayAdapterSelectedCourse = new ArrayAdapterWithHintItem(
                this,
                MiniReader.Resource.Layout.spinner_item_with_headline,
                new List<string>() { _etCourseName.Text });
            _arrayAdapterSelectedCourse.SetDropDownViewResource(Resource.Layout.support_simple_spinner_dropdown_item);
            _spClassSelectedCourse.Adapter = _arrayAdapterSelectedCourse;
            _spClassSelectedCourse.SetSelection(0);
        }

        /// <summary>
        /// Maps the selected position to _courseId. Position 0 is ignored, 1 means a new course
        /// (Guid.Empty), and 2 or higher picks _availableCoursesId[position - 2], so position 4
        /// selects the third listed course. LoadCourseData then overwrites the course fields.
        /// </summary>
        private void _spSelectedCourse_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            if (_ignoreDropDownSelectEvent)
            {
                return;
            }

            if (_spClassSelectedCourse.SelectedItemId <= 0)
            {
                return;
            }

            if (_spClassSelectedCourse.SelectedItemId == 1)
            {
                _courseId = Guid.Empty;
            }
            else {
                _courseId = _availableCoursesId[((int)_spClassSelectedCourse.SelectedItemId) - 2];
            }
            LoadCourseData();
        }

        private void _spSelectedCourse_Touch(object sender, View.TouchEventArgs e)
        {
            // Every touch event on the spinner triggers a click on it.
            _spClassSelectedCourse.PerformClick();
        }

        /// <summary>
        /// Locks the course choice once the user has edited course data, so a later selection
        /// cannot overwrite those edits through LoadCourseData.
        /// </summary>
        private void DisableSelectCourseSpinner()
        {
            _ignoreDropDownSelectEvent = true;
            _spClassSelectedCourse.Enabled = false;
        }

        private void SaveClassData()
        {
            // Length and climb are parsed again, and an empty field means 0. Digits that overflow
            // Int32, such as "99999999999", pass the validator's regex but fail here and stop the
            // save with an error.
            int intLength;
            int intClimb;
            string[] controlCodes;
            string className;
            string courseName;
            // check all needed
            if (_etCourseLength.Text == "")
            {
                intLength = 0;
            }
            else if (!Int32.TryParse(_etCourseLength.Text.Trim(), out intLength))
            {
                _inputLayoutCourseLength.Error = Resources.GetString(Resource.String.l_courseLengthCheck);
                _etCourseLength.RequestFocus();
                return;
            }

            if (_etCourseClimb.Text == "")
            {
                intClimb = 0;
            }
            else if (!Int32.TryParse(_etCourseClimb.Text.Trim(), out intClimb))
            {
                _inputLayoutCourseClimb.Error = Resources.GetString(Resource.String.l_courseClimbCheck);
                _etCourseClimb.RequestFocus();
                return;
            }

            // An empty field gives an empty array of codes.
            controlCodes = ParseControls(_etCourseControls.Text);

            // A duplicate name is checked only when the name differs from the loaded one. For a
            // new class _originalClassName is null, so the check always runs.
            if (_etClassName.Text != _originalClassName)
            {
                if (EventManager.Classes.DoesClassNameAlreadyExist(_etClassName.Text))
                {
                    _inputLayoutClassName.Error = Resources.GetString(Resource.String.aecou_nameAlreadyUsed);
                    _etClassName.RequestFocus();
                    return;
                }
            }
            className = _etClassName.Text;

            if (_etCourseName.Text != _originalCourseName)
            {
                if (EventManager.Classes.DoesCourseNameAlreadyExist(_etCourseName.Text))
                {
                    _inputLayoutCourseName.Error = Resources.GetString(Resource.String.aecou_nameAlreadyUsed);
                    _etCourseName.RequestFocus();
                    return;
                }
            }
            courseName = _etCourseName.Text;

            // finally save data
            try
            {
                // save course
                if (_courseId != Guid.Empty)
                {
                    // An existing course and its first section are changed in place, and the whole
                    // class and course data is written.
                    var tempCourse = EventManager.EventRecord.ClassCourseData.Courses[_courseId];
                    var tempCourseSection = EventManager.EventRecord.ClassCourseData.CourseSections[tempCourse.DefaultCourseVariant.SectionIds[0]];

                    tempCourse.Name = courseName;
                    tempCourseSection.ControlCodes = controlCodes;
                    tempCourseSection.LengthMeters = intLength;
                    tempCourseSection.ClimbMeters = intClimb;

                    EventManager.EventRecord.ClassCourseData.LastModification = DateTime.UtcNow;
                    EventDatabase.UpdateEventRecord(EventManager.EventRecord, EventDatabase.EventRecordUpdateType.ClassCourseData);
                }
                else
                {
                    // For a new course, its id is kept so the class below is linked to it.
                    var tempCourse = EventManager.Classes.CreateNewCourse(courseName, controlCodes, intLength, intClimb);
                    _courseId = tempCourse.Id;
                    EventDatabase.UpdateEventRecord(EventManager.EventRecord, EventDatabase.EventRecordUpdateType.ClassCourseData);
                }

                // save class
                if (_classId != Guid.Empty)
                {
                    var tempClass = EventManager.EventRecord.ClassCourseData.Classes[_classId];
                    tempClass.Name = className;
                    tempClass.CourseId = _courseId;
                    tempClass.MassStartTime = _massStartTime;

                    EventDatabase.UpdateEventRecord(EventManager.EventRecord, EventDatabase.EventRecordUpdateType.ClassCourseData);
                }
                else
                {
                    var tempClass = EventManager.Classes.CreateNewClass(className, _courseId);
                    _classId = tempClass.Id;
                    tempClass.MassStartTime = _massStartTime;

                    EventManager.EventRecord.ClassCourseData.LastModification = DateTime.UtcNow;
                    EventDatabase.UpdateEventRecord(EventManager.EventRecord, EventDatabase.EventRecordUpdateType.ClassCourseData);
                }

                // re-evaluate all EntryRecords of moved class
                var entryRecords = EventDatabase.GetEntryRecordsByClassId(EventManager.EventId, _classId);
                foreach(var entryRecord in entryRecords)
                {
                    EventManager.Evaluation.EvaluateIndividualResult(entryRecord);
                    EventDatabase.UpdateEntryRecord(entryRecord);
                }
                // update result list
                EventManager.Results.UpdateResultList(_classId);

                CloseCourseActivity();
            }
            catch (Exception ex)
            {
                // A write error is shown as a toast, and the activity closes afterwards as well.
                ShowToast(Resources.GetString(Resource.String.l_databaseWriteError) + ex.Message);
            }

            CloseCourseActivity();
        }

        /// <summary>
        /// Any user edit of the controls, climb or length locks the spinner. Writes made by
        /// LoadCourseData are skipped because of the flag. A card read also writes this field, so
        /// it locks the spinner once the form has loaded.
        /// </summary>
        private void _etCourseControls_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_ignoreTextChangedEvent)
            {
                return;
            }
            DisableSelectCourseSpinner();
        }

        private void _etCourseClimb_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_ignoreTextChangedEvent)
            {
                return;
            }
            DisableSelectCourseSpinner();
        }

        private void _etCourseLength_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_ignoreTextChangedEvent)
            {
                return;
            }
            DisableSelectCourseSpinner();
        }

        private void _etCourseName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_ignoreTextChangedEvent)
            {
                return;
            }
            // For an existing course, renaming it also replaces the spinner list with the new
            // name.
            DisableSelectCourseSpinner();

            if (_courseId != Guid.Empty)
            {
                SetCourseSpinnerToCurrentCourse();
            }
        }

        /// <summary>
        /// Runs even while _ignoreTextChangedEvent is set. For a new course, the course name
        /// follows the class name while it is empty, still equals the previous class name, or is
        /// the default new-course name. For example, with previous class "H21" and course "H21",
        /// typing "H21E" sets the course to "H21E". The flag is raised around that write so the
        /// copy does not lock the spinner, then restored.
        /// </summary>
        private void _etClassName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_courseId == Guid.Empty) // new course to create
            {
                if (_etCourseName.Text == string.Empty ||
                    _etCourseName.Text == _previousClassName ||
                    _etCourseName.Text == EventManager.Classes.GetValidNameForNewCourse())
                {
                    bool tmpIgnore = _ignoreTextChangedEvent;
                    _ignoreTextChangedEvent = true;
                    _etCourseName.Text = _etClassName.Text;
                    _ignoreTextChangedEvent = tmpIgnore;
                }
            }
            _previousClassName = _etClassName.Text;
        }

        /// <summary>
        /// Turns separators into ';' before splitting. "31, 32-33 34" becomes "31; 32;33 34", then
        /// "31;32;33 34", then "31;32;33;34", giving four codes.
        /// </summary>
        private string[] ParseControls(string controls)
        {
            if (controls == "")
            {
                return new string[0];
            }
            controls = controls.Replace(',', ';');
            controls = controls.Replace('-', ';');
            controls = controls.Replace("  ", " ");
            controls = controls.Replace("; ", ";");
            controls = controls.Replace(" ;", ";");
            controls = controls.Replace(" ", ";");

            return controls.Split(';');
        }

        /// <summary>
        /// Checks, in order: not empty, not the reserved unassigned class name, only letters,
        /// digits, '-', '_' and spaces, and not already used unless this is the same existing class
        /// with its name unchanged. Each failure shows its message on the field and focuses it.
        /// </summary>
        private bool ValidateClassName()
        {
            if (string.IsNullOrEmpty(_etClassName.Text))
            {
                _inputLayoutClassName.Error = Resources.GetString(Resource.String.aecou_mandatoryfield);
                _etClassName.RequestFocus();
                return false;
            }
            else if (_etClassName.Text == Class.UNASSIGNED_CLASS_NAME)
            {
                _inputLayoutClassName.Error = Resources.GetString(Resource.String.aeccl_unassignedClassExistsAlreadyHint);
                _etClassName.RequestFocus();
                return false;
            }
            else if (!Regex.IsMatch(_etClassName.Text, @"^[\w\d\-_ ]+$"))
            {
                _inputLayoutClassName.Error = Resources.GetString(Resource.String.aecou_notAllowedCharacters);
                _etClassName.RequestFocus();
                return false;
            }

            if (EventManager.Classes.DoesClassNameAlreadyExist(_etClassName.Text))
            {
                if (_classId == Guid.Empty || _originalClassName != _etClassName.Text)
                {
                    _inputLayoutClassName.Error = Resources.GetString(Resource.String.aecou_nameAlreadyUsed);
                    _etClassName.RequestFocus();
                    return false;
                }
            }

            _inputLayoutClassName.ErrorEnabled = false;
            return true;
        }

        /// <summary>
        /// Same rules as the class name, without the reserved-name check. An existing course that
        /// keeps its loaded name passes the duplicate check.
        /// </summary>
        private bool ValidateCourseName()
        {
            if (string.IsNullOrEmpty(_etCourseName.Text))
            {
                _inputLayoutCourseName.Error = Resources.GetString(Resource.String.aecou_mandatoryfield);
                _etCourseName.RequestFocus();
                return false;
            }
            else if (!Regex.IsMatch(_etCourseName.Text, @"^[\w\d\-_ ]+$"))
            {
                _inputLayoutCourseName.Error = Resources.GetString(Resource.String.aecou_notAllowedCharacters);
                _etCourseName.RequestFocus();
                return false;
            }

            if (EventManager.Classes.DoesCourseNameAlreadyExist(_etCourseName.Text))
            {
                if (_courseId == Guid.Empty || _originalCourseName != _etCourseName.Text)
                {
                    _inputLayoutCourseName.Error = Resources.GetString(Resource.String.aecou_nameAlreadyUsed);
                    _etCourseName.RequestFocus();
                    return false;
                }
            }

            _inputLayoutCourseName.ErrorEnabled = false;
            return true;
        }

        /// <summary>
        /// An empty value is allowed and is saved as 0; otherwise only digits pass.
        /// ValidateCourseClimb applies the same rule.
        /// </summary>
        private bool ValidateCourseLength()
        {
            if (!string.IsNullOrEmpty(_etCourseLength.Text))
            {
                if (!Regex.IsMatch(_etCourseLength.Text, @"^\d+$"))
                {
                    _inputLayoutCourseLength.Error = Resources.GetString(Resource.String.l_courseLengthCheck);
                    _etCourseLength.RequestFocus();
                    return false;
                }
            }
            _inputLayoutCourseLength.ErrorEnabled = false;
            return true;
        }

        private bool ValidateCourseClimb()
        {
            if (!string.IsNullOrEmpty(_etCourseClimb.Text))
            {
                if (!Regex.IsMatch(_etCourseClimb.Text, @"^\d+$"))
                {
                    _inputLayoutCourseClimb.Error = Resources.GetString(Resource.String.l_courseClimbCheck);
                    _etCourseClimb.RequestFocus();
                    return false;
                }
            }
            _inputLayoutCourseClimb.ErrorEnabled = false;
            return true;
        }

        private bool ValidateCourseControls()
        {
            string controls = _etCourseControls.Text;
            // Valid when empty, or when the text matches _regexControls and ValidationHelper
            // accepts every parsed code.
            if (string.IsNullOrEmpty(controls) || (_regexControls.IsMatch(controls) && ValidationHelper.ContainsOnlyValidControlNumbers(ParseControls(controls))))
            {
                _inputLayoutCourseControls.ErrorEnabled = false;
                return true;
            }

            _inputLayoutCourseControls.Error = "";    // show errorIcon without error message
            // The message shows which check failed: wrong characters when the regex fails,
            // otherwise a code that does not exist.
            if (!_regexControls.IsMatch(controls))
            {
                _inputLayoutCourseControls.Error = Resources.GetString(Resource.String.aecou_notAllowedCharacters);
            }
            else
            {
                _inputLayoutCourseControls.Error = Resources.GetString(Resource.String.aecou_notExistingControlFound);
            }
            _etCourseControls.RequestFocus();
            return false;
        }
        #endregion

        #region Service callbacks

        private void AfterBoundToBackgroundService()
        {
            // Card reading is set as the acceptable mode. The hint refresh and the switch to
            // readout are handed to the base-class helper that waits for a valid configuration.
            SetAcceptableMode(CommunicationExtension.CommunicationMode.ReadCards);
            AfterBoundWaitForValidConfigurationEstablishedAndExecuteInQueue(() =>
            {
                UpdateReadCardHint(_backgroundServiceHelper.BackgroundService.CommunicationExtension.GetSetupState());
                ChangeCommunicationOperatingModeToReadout();
            });
        }

        private void BeforeUnboundFromBackgroundService()
        {
            // Detaches the card handlers and sets the reader mode to none before the service
            // binding goes away.
            ChangeCommunicationOperatingModeToNone();
        }

        private void ChangeCommunicationOperatingModeToReadout()
        {
            // Does nothing when the service is not bound or has no valid configuration. Each
            // handler is removed before it is added, so repeated calls leave one subscription. The
            // hint is refreshed only when SetModeReadout returns true.
            if (!CheckIfBound() || !_backgroundServiceHelper.BackgroundService.CommunicationExtension.GetHasOneValidConfiguration())
            {
                return;
            }

            _backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardIn -= CommunicationExtension_SiCardIn;
            _backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardIn += CommunicationExtension_SiCardIn;

            _backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardReadCompleteGetCard -= CommunicationExtension_SiCardReadCompleteGetCard;
            _backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardReadCompleteGetCard += CommunicationExtension_SiCardReadCompleteGetCard;

            _backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardOut -= CommunicationExtension_SiCardOut;
            _backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardOut += CommunicationExtension_SiCardOut;

            _backgroundServiceHelper.BackgroundService.CommunicationExtension.SetupStateChanged -= CommunicationExtension_SetupStateChanged;
            _backgroundServiceHelper.BackgroundService.CommunicationExtension.SetupStateChanged += CommunicationExtension_SetupStateChanged;

            if (_backgroundServiceHelper.BackgroundService.CommunicationExtension.SetModeReadout())
            {
                UpdateReadCardHint(_backgroundServiceHelper.BackgroundService.CommunicationExtension.GetSetupState());
            }
        }

        private void ChangeCommunicationOperatingModeToNone()
        {
            // Uses the same guard as the readout switch. The handlers are detached before the mode
            // is set to none.
            if (!CheckIfBound() || !_backgroundServiceHelper.BackgroundService.CommunicationExtension.GetHasOneValidConfiguration())
            {
                return;
            }

            _backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardIn -= CommunicationExtension_SiCardIn;
            _backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardReadCompleteGetCard -= CommunicationExtension_SiCardReadCompleteGetCard;
            _backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardOut -= CommunicationExtension_SiCardOut;
            _backgroundServiceHelper.BackgroundService.CommunicationExtension.SetupStateChanged -= CommunicationExtension_SetupStateChanged;

            _backgroundServiceHelper.BackgroundService.CommunicationExtension.SetModeNone();
        }

        private void CommunicationExtension_SiCardReadCompleteGetCard(object sender, SportidentCard card)
        {
            // Cards without punches leave the field unchanged. Otherwise the codes, with repeated
            // punches removed by the helper, are joined with ';'. The views are updated through
            // RunOnUiThread, since Android views must be changed on the UI thread.
            if (card.ControlPunchList.Count <= 0)
            {
                return;
            }
            var controlCodes = EventManager.Classes.GetControlCodesFromCardIgnoreRepeatedPunches(card);
            RunOnUiThread(() =>
            {
                _etCourseControls.Text = string.Join(";", controlCodes);
                _tv_insertCardStatus.Text = Resources.GetString(Resource.String.aeccl_cardReadSuccessful);
                Toast.MakeText(this, Resources.GetString(Resource.String.aeccl_controlCodesParsed), ToastLength.Short).Show();
            });
        }

        private void CommunicationExtension_SiCardOut(object sender, SPORTident.Communication.SiCardEventArgs e)
        {
            // The status text reads "reading" while a card is in and is cleared when the card is
            // removed.
            RunOnUiThread(() => _tv_insertCardStatus.Text = "");
        }

        private void CommunicationExtension_SiCardIn(object sender, SPORTident.Communication.SiCardEventArgs e)
        {
            RunOnUiThread(() => _tv_insertCardStatus.Text = Resources.GetString(Resource.String.aeccl_readingCard));
        }

        private void CommunicationExtension_SetupStateChanged(object sender, CommunicationExtension.SetupStateChangedEventArgs e)
        {
            // The hint shows only in the Connected state. Any other state hides it and clears the
            // status text.
            RunOnUiThread(() =>
            {
                if (e.SetupState == CommunicationExtension.DeviceSetupState.Connected)
                {
                    _tv_insertCardHint.Visibility = ViewStates.Visible;
                }
                else
                {
                    _tv_insertCardHint.Visibility = ViewStates.Gone;
                    _tv_insertCardStatus.Text = "";
                }
            }
            );
        }

        /// <summary>
        /// Applies a setup state read directly from the service, using the same rule as the change
        /// event. It is called after binding and after readout mode is set.
        /// </summary>
        private void UpdateReadCardHint(CommunicationExtension.DeviceSetupState setupState)
        {
            RunOnUiThread(() =>
            {
                if (setupState == CommunicationExtension.DeviceSetupState.Connected)
                {
                    _tv_insertCardHint.Visibility = ViewStates.Visible;
                }
                else
                {
                    _tv_insertCardHint.Visibility = ViewStates.Gone;
                    _tv_insertCardStatus.Text = "";
                }
            });
        }

        #endregion
    }
}
