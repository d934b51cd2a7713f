/*
 * Shows the current event's classes in a list, each with its course length, climb and number of
 * controls, under a title and subtitle taken from the event record. Row clicks and delete icons
 * are matched back to a class id by class name, which then opens the edit activity or a delete
 * confirmation; a confirmed delete writes the class-course data back through EventDatabase. A
 * DatabaseEventRecordChanged handler refreshes the title, subtitle and list for matching update
 * types. It is attached when the view is created and again before each edit, delete or new class,
 * and detached on destroy. While resumed, and only when the event is linked with the center and
 * the user may download course data, the fragment listens for finished downloads and offers a
 * snackbar to import new course data.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Support.Design.Widget;
using Android.Support.V4.Content;
using Android.Views;
using Android.Widget;
using MiniReader.Adapters;
using MiniReader.Application;
using MiniReader.Application.Center;
using MiniReader.Application.Event;
using MiniReader.Entities.Event;
using CourseData = MiniReader.Entities.XML.IofDefinitions.CourseData;
using Exception = System.Exception;
using Snackbar = Android.Support.Design.Widget.Snackbar;

namespace MiniReader.Activities
{
    public class FragmentCourses : FragmentBaseClass<AEventSetup>
    {
        private readonly string TAG = "FragmentCourses";

        private FloatingActionButton _btnNewClass;
        private TextView _tvTitle;
        private TextView _tvSubTitle;
        private LinearLayout _llInfoBox;
        private ListView _classListView;
        /// <summary>
        /// Pairs of class name and length/climb/controls text, in the same order as the adapter
        /// rows, so a clicked position indexes straight into it; rebuilt on every
        /// LoadClassesFromDatabase.
        /// </summary>
        private List<Tuple<string, string>> _classDataList;

        /// <summary>
        /// Kept so a later download completion does not stack a second snackbar while one is shown
        /// or queued; set to null when the import dialog is cancelled.
        /// </summary>
        private Snackbar _importCourseDataSnackbar;

        protected override int Layout { get; } = Resource.Layout.FragmentCourses;

        protected override void OnCreateViewParent(View fragment)
        {
            Logger.Debug(TAG, "OnCreateViewParent", "Begin");
            _btnNewClass = fragment.FindViewById<FloatingActionButton>(Resource.Id.buttonCreateNewClass);
            _btnNewClass.Visibility = ViewStates.Visible;
            _btnNewClass.Click += NewClass_Click;
            _tvTitle = fragment.FindViewById<TextView>(Resource.Id.textViewClassesEventTitle);
            _tvSubTitle = fragment.FindViewById<TextView>(Resource.Id.textViewClassesEventSubTitle);
            _llInfoBox = fragment.FindViewById<LinearLayout>(Resource.Id.classesEventInfoBox);

            // Places the info box to the left of the button so the title and subtitle do not run
            // under it; the cast requires the box to sit in a RelativeLayout.
            RelativeLayout.LayoutParams infoBoxLayoutParams = (RelativeLayout.LayoutParams)_llInfoBox.LayoutParameters;
            infoBoxLayoutParams.AddRule(LayoutRules.LeftOf, _btnNewClass.Id);

            _classListView = fragment.FindViewById<ListView>(Resource.Id.listViewMap);
            // Removing before adding leaves exactly one ItemClick subscription on this list view
            // even if this method runs again.
            _classListView.ItemClick -= _classListView_ItemClick;
            _classListView.ItemClick += _classListView_ItemClick;

            LoadClassesFromDatabase();
            LoadTitleText();
            LoadSubtitleText();

            // Subscribed after the first load, so only later changes trigger refreshes.
            SubscribeToDatabaseEventChanged();
        }

        /// <summary>
        /// Hämtar klasserna med banlängd, stigning och antal kontroller från databasen och visar dem i listan.
        /// </summary>
        private void LoadClassesFromDatabase()
        {
            // Any exception while building the list shows a short toast with its message, and the
            // adapter is not replaced, so the previous rows stay visible.
            try
            {
                _classDataList = new List<Tuple<string, string>>();
                foreach (Class c in EventManager.EventRecord.ClassCourseData.Classes.Values)
                {
                    // A class gets a row only if it is not the unassigned class, its course
                    // exists, and the first section of the course's default variant exists;
                    // otherwise it is skipped. If SectionIds is empty the index throws and the
                    // load ends in the catch below.
                    if (c.Id != Class.UNASSIGNED_CLASS_ID
                        && EventManager.EventRecord.ClassCourseData.Courses.TryGetValue(c.CourseId, out Course course)
                        && EventManager.EventRecord.ClassCourseData.CourseSections.TryGetValue(course.DefaultCourseVariant.SectionIds[0], out CourseSection variant))
                    {
                        // Length, climb and control count come from that first section only.
                        int lengthMeters = variant.LengthMeters;
                        int climbMeters = variant.ClimbMeters;
                        int numberOfControls = variant.ControlCodes.Length;
                        string lengthAndClimbAndControlsString = EventManager.Activities.GetLengthAndClimbAndControlsString(lengthMeters, climbMeters, numberOfControls);
                        Tuple<string, string> item = new Tuple<string, string>(c.Name, lengthAndClimbAndControlsString);
                        _classDataList.Add(item);
                    }
                }
                ListClassAdapter adapter = new ListClassAdapter(Activity.LayoutInflater, _classDataList);
                adapter.ImageViewClickedDeleteClass -= Finfos_ImageViewDeletedClass;
                adapter.ImageViewClickedDeleteClass += Finfos_ImageViewDeletedClass;
                // The adapter is assigned on the UI thread, and only while the list view reference
                // is set.
                Activity.RunOnUiThread(() =>
                {
                    if (_classListView != null)
                    {
                        _classListView.Adapter = adapter;
                    }
                });
            }
            catch (Exception e)
            {
                if (Activity != null) Activity.RunOnUiThread(() => Toast.MakeText(Activity, Resources.GetString(Resource.String.error_when_trying_to_generate_list) + e.Message, ToastLength.Short).Show());
            }
        }

        private void _classListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // Resubscribing before opening the editor lets saves made there refresh this list.
            SubscribeToDatabaseEventChanged();
            TryToRunOnUiThread(() =>
            {
                // The id comes from the class name, not the row itself; Guid.Empty means no class
                // was found, and nothing opens.
                string className = _classDataList[e.Position].Item1;
                Guid classId = EventManager.Classes.SelectClassIdByClassName(className);
                if (classId != Guid.Empty)
                {
                    StartEditCourseActivity(classId);
                }
            });
        }

        private void StartEditCourseActivity(Guid classId)
        {
            Intent intent = new Intent();
            intent.SetClass(Context, typeof(AEditCourse));
            // The Guid is passed as its 16-byte array under the "ClassId" key; SingleTop makes an
            // AEditCourse already on top receive the intent instead of a new instance.
            intent.PutExtra("ClassId", classId.ToByteArray());
            intent.SetFlags(ActivityFlags.SingleTop);
            StartActivity(intent);
        }

        private void Finfos_ImageViewDeletedClass(object sender, Tuple<string, string> e)
        {
            // Uses the same name-to-id lookup as row clicks; nothing is removed until the dialog
            // is confirmed.
            TryToRunOnUiThread(() =>
            {
                string className = e.Item1;
                Guid classId = EventManager.Classes.SelectClassIdByClassName(className);
                if (classId != Guid.Empty)
                {
                    ShowDeleteClassDialog(classId);
                }
            });
        }

        protected override void OnCreateParent(Bundle savedInstanceStat) { }

        protected override void OnResumeParent()
        {
            // With no center link, or no download right for the user, no download listener is
            // attached and no download starts.
            if (!EventManager.EventRecord.EventSettings.IsLinkedWithCenter)
            {
                return;
            }
            if (!SportidentCenter.CurrentUser.MayDownloadCourseData)
            {
                return;
            }
            // Prenumerera på DownloadCompleted-eventet
            OcadFileManager.DownloadTaskCompleted -= OcadFileManager_DownloadCompleted;
            // Removing before adding keeps one subscription across repeated resumes; OnPauseParent
            // detaches it.
            OcadFileManager.DownloadTaskCompleted += OcadFileManager_DownloadCompleted;
            // Downloads start only when course and map syncing is on, though the listener is
            // attached either way. A failure is logged as a warning and the fragment carries on.
            if (AppManager.Settings.SyncCoursesAndMaps)
            {
                try
                {
                    OcadFileManager.SetEvent(EventManager.EventId);
                    OcadFileManager.CheckForUpdatesAndStartDownloading();
                }
                catch (Exception e)
                {
                    Logger.Warn(TAG, "LoadEvent", e);
                }
            }
        }

        private void OcadFileManager_DownloadCompleted(object sender, EventArgs e)
        {
            // Ignores completions for another event, for no newer local data, or where course data
            // cannot be read; any of these drops the event silently.
            if (OcadFileManager.EventId != EventManager.EventId)
            {
                return;
            }
            if (!OcadFileManager.IsNewLocalCourseDataAvailable())
            {
                return;
            }
            if (OcadFileManager.GetCourseData() == null)
            {
                return;
            }
            ShowImportSnackBar();
        }

        protected override void OnPauseParent()
        {
            OcadFileManager.DownloadTaskCompleted -= OcadFileManager_DownloadCompleted;
        }


        protected override void OnStopParent() { }

        protected override void OnDestroyParent()
        {
            // Only the database subscription is dropped here; the download subscription is already
            // removed in OnPauseParent.
            EventDatabase.DatabaseEventRecordChanged -= EventDatabase_DatabaseEventRecordChanged;
        }

        /// <summary>
        /// Prenumerera på förändringar i EventDatabase som sker i nya instanser (aktiviteter)
        /// </summary>
        private void SubscribeToDatabaseEventChanged()
        {
            // Removing first keeps the many calls to this method from adding duplicate handlers.
            EventDatabase.DatabaseEventRecordChanged -= EventDatabase_DatabaseEventRecordChanged;
            EventDatabase.DatabaseEventRecordChanged += EventDatabase_DatabaseEventRecordChanged;
        }

        private void EventDatabase_DatabaseEventRecordChanged(object sender, EventDatabase.EventRecordChangedEventArgs e)
        {
            // Skall uppdatera TitleText och SubtitleText vid alla uppdateringar som påverkar dem
            bool BaseDataChanged = e.UpdateType == EventDatabase.EventRecordUpdateType.FullRecord
                || e.UpdateType == EventDatabase.EventRecordUpdateType.BaseData
                || e.UpdateType == EventDatabase.EventRecordUpdateType.Statistics
                || e.UpdateType == EventDatabase.EventRecordUpdateType.ClassCourseData
                || e.UpdateType == EventDatabase.EventRecordUpdateType.RaceData;
            if (BaseDataChanged)
            {
                TryToRunOnUiThread(() =>
                {
                    LoadTitleText();
                    LoadSubtitleText();
                });
            }

            // Hantera listan med klasser separat, och uppdatera endast om klass- och bandata kan ha ändrats
            if (e.UpdateType == EventDatabase.EventRecordUpdateType.FullRecord || e.UpdateType == EventDatabase.EventRecordUpdateType.ClassCourseData)
            {
                // LoadClassesFromDatabase also posts the adapter assignment to the UI thread
                // itself.
                TryToRunOnUiThread(() =>
                {
                    LoadClassesFromDatabase();
                });
            }
        }

        /// <summary>
        /// Uppdaterar titeln med tävlingens namn.
        /// </summary>
        private void LoadTitleText()
        {
            if (_tvTitle != null) _tvTitle.Text = EventManager.EventRecord.Name;
            return;
        }

        /// <summary>
        /// Uppdaterar undertiteln med antal klasser, tävlande och i mål.
        /// </summary>
        private void LoadSubtitleText()
        {
            if (_tvSubTitle != null) _tvSubTitle.Text = EventManager.Activities.GetClassesAndCompetitorsAndFinishersString();
        }

        private void ShowDeleteClassDialog(Guid classId)
        {
            // The cancel button does nothing, and SetCancelable lets back or an outside tap close
            // the dialog without deleting.
            ContextThemeWrapper context = new ContextThemeWrapper(Activity, Resource.Style.EventAlertDialogStyle);
            AlertDialog.Builder builder = new AlertDialog.Builder(context);
            builder.SetMessage(Resources.GetString(Resource.String.DeleteClassQuestion))
                .SetCancelable(true)
                .SetPositiveButton(Resources.GetString(Resource.String.ButtonOk), (s, ev) =>
                {
                    DeleteClass(classId);
                })
                .SetNegativeButton(Resources.GetString(Resource.String.ButtonCancel), (s, ev) => { });
            AlertDialog alert = builder.Create();
            alert.SetTitle(Resources.GetString(Resource.String.TitleDeleteClass));
            alert.Show();
        }

        private void DeleteClass(Guid classId)
        {
            // Resubscribed first so the UpdateEventRecord call below triggers the handler, which
            // reloads the list for the ClassCourseData update type.
            SubscribeToDatabaseEventChanged();
            EventManager.EventRecord.ClassCourseData.Classes.Remove(classId);
            // Removes the Courses entry stored under the class id; Courses entries under other
            // keys are left as they are.
            EventManager.EventRecord.ClassCourseData.Courses.Remove(classId);
            // The timestamp is set before the record is saved, so the stored record carries it.
            EventManager.EventRecord.ClassCourseData.LastModification = DateTime.UtcNow;
            EventDatabase.UpdateEventRecord(EventManager.EventRecord, EventDatabase.EventRecordUpdateType.ClassCourseData);
            // The class's result list is removed after the database update.
            EventManager.Results.RemoveResultList(classId);
        }

        private void NewClass_Click(object sender, EventArgs e)
        {
            SubscribeToDatabaseEventChanged();
            // No ClassId extra is added, unlike StartEditCourseActivity, so AEditCourse opens
            // without an existing class.
            Intent intent = new Intent();
            intent.SetClass(Context, typeof(AEditCourse));
            intent.SetFlags(ActivityFlags.SingleTop);
            StartActivity(intent);
        }


        private void ShowImportSnackBar()
        {
            string snackbarText = GetString(Resource.String.import_new_course_data);
            // Always true, so the snackbar uses LengthIndefinite and stays until acted on or
            // dismissed.
            bool indefinit = true;
            // If Parent is null, no snackbar is shown.
            Parent?
                .RunOnUiThread(() =>
                {
                    // Returns if the earlier snackbar is still shown or queued, to avoid
                    // duplicates.
                    if (_importCourseDataSnackbar != null && _importCourseDataSnackbar.IsShownOrQueued)
                    {
                        return;
                    }
                    // The snackbar is anchored to main_content; without that view nothing is
                    // shown.
                    View contentView = Parent?.FindViewById(Resource.Id.main_content);
                    if (contentView == null)
                    {
                        return;
                    }
                    int snackbarDuration = indefinit ? BaseTransientBottomBar.LengthIndefinite : BaseTransientBottomBar.LengthLong;
                    string snackbarActionButtonText = GetString(Resource.String.Import);
                    // The action opens a confirm dialog: confirming imports, cancelling clears the
                    // field so a later download can offer the import again.
                    _importCourseDataSnackbar = Snackbar
                        .Make(contentView, snackbarText, snackbarDuration)
                        .SetAction(snackbarActionButtonText, (obj) => Parent.ShowConfirmCancelDialog(
                            GetString(Resource.String.ClassesEventActivity_PromptImportCourseDataDialogTitle),
                            GetString(Resource.String.class_dialog_prompt_before_import_course_data),
                            () => { ImportCourseData(); },
                            () => { _importCourseDataSnackbar = null; }));
                    // The message text is set to white explicitly.
                    TextView textView = _importCourseDataSnackbar.View.FindViewById<TextView>(Resource.Id.snackbar_text);
                    textView.SetTextColor(Color.White);
                    _importCourseDataSnackbar.Show();
                });
        }

        private void ImportCourseData()
        {
            // These are read before the try, so an exception thrown here is not caught by this
            // method.
            CourseData courseData = OcadFileManager.GetCourseData();
            string indexRevisionId = OcadFileManager.GetLocalLatestIndexRevisionId();
            string courseRevisionId = OcadFileManager.GetLocalLatestCoursesRevisionId();
            bool isMapAvailableForImport = OcadFileManager.IsMapAvailableForImport();

            try
            {
                EventManager.Classes.ImportCourseData(courseData, indexRevisionId, courseRevisionId, isMapAvailableForImport);
                // Local files are imported only when OcadFileManager says the latest ones need it,
                // after the class and course data import.
                if (OcadFileManager.LatestFilesNeedToBeImported())
                {
                    OcadFileManager.TryToImportLocalFiles();
                }
                // The success toast appears only after both steps return without throwing.
                Parent?.ShowToast(GetString(Resource.String.class_info_course_data_imported));
            }
            catch (Exception e)
            {
                // Any failure in either step is logged and reported with a single failure toast.
                Logger.Warn(TAG, nameof(ImportCourseData), e);
                Parent?.ShowToast(GetString(Resource.String.course_data_import_failed));
            }
        }
    }
}
