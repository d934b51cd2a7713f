/*
 * Drives a service screen that shows the event name and counts, and a list of sync blocks for
 * results upload, competitor database sync and, when a feature flag is set, map and course data.
 * GenerateAllDefaultEntries decides which keyed blocks exist. The adapter reports each block when
 * its view is inflated, and the matching InitialiseSyncState method then fills that block.
 * UpdateUiState re-reads application state into every inflated block and into the header cloud
 * icon. Long-running uploads, syncs and user lookups run on new threads and come back through
 * TryToRunOnUiThread. Database-change and download-completed events also lead to refreshes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using MiniReader.Adapters;
using MiniReader.Entities.Event;
using MiniReader.Entities.XML.IofDefinitions;
using MiniReader.Testing;
using Debug = System.Diagnostics.Debug;

namespace MiniReader.Activities
{
    public class FragmentService : FragmentBaseClass<AEventSetup>
    {
        /// <summary>
        /// Tag passed to the application logger so entries from this fragment can be told apart.
        /// </summary>
        private readonly string TAG = "FragmentService";

        protected override int Layout { get; } = Resource.Layout.fragment_service;

        public FragmentService() { }

        /// <summary>
        /// Header cloud icon. UpdateUiState keeps it in step with the results block image, and
        /// TryToUploadResults sets it to a warning after a failed upload.
        /// </summary>
        private ImageView _imgCloudStatus;
        private TextView _tvTitle, _tvSubTitle;
        private LinearLayout _llInfoBox;

        private LinearLayout _ll_testingSeparator, _ll_testing;
        private Button _btn_testdata2, _btn_testdata3, _btn_showDebugCommands, _btn_showExtendedDebugCommands;

        /// <summary>
        /// Set by TryToUploadResults on a worker thread and read by UpdateUiState on the UI thread
        /// to show the sync icon and disable the upload button.
        /// </summary>
        private bool _publishResultsInProgress;
        /// <summary>
        /// Read together with _publishResultsInProgress in UpdateUiState. Either flag switches the
        /// results block into its in-progress look.
        /// </summary>
        private bool _deleteResultsInProgress;

        /// <summary>
        /// Dictionary keys for the sync blocks. The adapter passes the same strings back to
        /// _adapter_rv_syncStatus_ViewGroupStatusInflated to say which block was inflated.
        /// </summary>
        private const string ITEM_ID_COMPETITOR_DB = "COMPETITOR_DB";
        private const string ITEM_ID_RESULTS = "RESULTS";
        private const string ITEM_ID_STARTLIST = "STARTLIST";
        private const string ITEM_ID_MAP = "MAP";
        private const string ITEM_ID_BACKUP = "BACKUP";

        private Android.Support.V7.Widget.RecyclerView _rv_syncStatus;
        private RecyclerViewAdapterSyncStatus _adapter_syncStatus;

        /// <summary>
        /// Binds the views, wires the test and debug buttons, and builds the sync-status list. The
        /// title, subtitle and database subscription are set up last, after all views are bound.
        /// </summary>
        protected override void OnCreateViewParent(View fragment)
        {
            MiniReader.Application.Logger.Debug(TAG, nameof(OnCreateViewParent), "Begin");

            _tvTitle = fragment.FindViewById<TextView>(Resource.Id.fs_tv_title);
            _tvSubTitle = fragment.FindViewById<TextView>(Resource.Id.fs_tv_subtitle);
            _imgCloudStatus = fragment.FindViewById<ImageView>(Resource.Id.fs_il_cloudStatus);
            _imgCloudStatus.Visibility = ViewStates.Visible;

            _llInfoBox = fragment.FindViewById<LinearLayout>(Resource.Id.fs_ll_info);
            // Keeps the info box to the left of the cloud icon so the text and icon do not
            // overlap. This only works because the info box sits inside a RelativeLayout.
            var layoutParamsBoxInfo = (RelativeLayout.LayoutParams)_llInfoBox.LayoutParameters;
            layoutParamsBoxInfo.AddRule(LayoutRules.LeftOf, _imgCloudStatus.Id);

            _ll_testingSeparator = fragment.FindViewById<LinearLayout>(Resource.Id.fs_ll_testing_separator);
            _ll_testing = fragment.FindViewById<LinearLayout>(Resource.Id.fs_ll_testing);

            _btn_testdata2 = fragment.FindViewById<Button>(Resource.Id.fs_btn_testdata1);
            _btn_testdata2.Click += _btn_testdata2_Click;

            _btn_testdata3 = fragment.FindViewById<Button>(Resource.Id.fs_btn_testdata2);
            _btn_testdata3.Click += _btn_testdata3_Click;

            _btn_showDebugCommands = fragment.FindViewById<Button>(Resource.Id.fs_btn_debug);
            _btn_showDebugCommands.Click += _btn_showDebugCommands_Click;

            _rv_syncStatus = fragment.FindViewById<Android.Support.V7.Widget.RecyclerView>(Resource.Id.fs_recyclerview);
            _rv_syncStatus.SetLayoutManager(new Android.Support.V7.Widget.LinearLayoutManager(fragment.Context));
            _adapter_syncStatus = new RecyclerViewAdapterSyncStatus();
            // Removing the handler before adding it keeps one subscription even if this code runs
            // again. Removing a handler that is not attached does nothing.
            _adapter_syncStatus.ViewGroupStatusInflated -= _adapter_rv_syncStatus_ViewGroupStatusInflated;
            _adapter_syncStatus.ViewGroupStatusInflated += _adapter_rv_syncStatus_ViewGroupStatusInflated;
            // The entries are assigned before the adapter is attached, so the RecyclerView finds
            // the keyed blocks on its first layout pass.
            _adapter_syncStatus.ViewGroupsStatus = GenerateAllDefaultEntries();
            _rv_syncStatus.SetAdapter(_adapter_syncStatus);

            LoadTitleText();
            LoadSubtitleText();
            SubscribeToDatabaseEventChanged();
        }

        protected override void OnCreateParent(Bundle savedInstanceStat) { }

        /// <summary>
        /// Refreshes at once from cached state. For a signed-in user without an active
        /// subscription, it also fetches fresh user information on a worker thread and then
        /// refreshes again on the UI thread.
        /// </summary>
        protected override void OnResumeParent()
        {
            UpdateUiState();

            if (Application.SportidentCenter.CurrentUser.SignedIn && !Application.SportidentCenter.CurrentUser.HasActiveSubscription)
            {
                // The user lookup runs on its own thread so it does not hold up the UI thread
                // during resume.
                var thread = new Thread(() =>
                {
                    Application.SportidentCenter.RetrieveUserInformation();
                    TryToRunOnUiThread(() => { UpdateUiState(); });
                });
                thread.Start();
            }
        }

        protected override void OnPauseParent() { }

        protected override void OnStopParent() { }

        /// <summary>
        /// The database and the file manager live on application-level objects. Unsubscribing here
        /// stops them from keeping this fragment alive and from calling into its destroyed views.
        /// </summary>
        protected override void OnDestroyParent()
        {
            Application.Event.EventDatabase.DatabaseEventRecordChanged -= EventDatabase_DatabaseEventRecordChanged;
            Application.Center.OcadFileManager.DownloadTaskCompleted -= OcadFileManager_DownloadCompleted;
        }

        // ################################################################################
        // Testing
        // ################################################################################
        #region Testing

        private void _btn_testdata2_Click(object sender, EventArgs e)
        {
            // Adds a random class, stamps the class and course data with a UTC modification time,
            // and saves it with the ClassCourseData update type. It then rebuilds the result lists
            // so the subtitle counts include the new class.
            TestDataGenerator.AddRandomClass();
            Application.Event.EventManager.EventRecord.ClassCourseData.LastModification = DateTime.UtcNow;
            Application.Event.EventDatabase.UpdateEventRecord(Application.Event.EventManager.EventRecord, Application.Event.EventDatabase.EventRecordUpdateType.ClassCourseData);
            Application.Event.EventManager.Results.UpdateResultLists();
            LoadSubtitleText();
            Parent?.ShowToast("Class added.");
        }

        private void _btn_testdata3_Click(object sender, EventArgs e)
        {
            // Adds ten random entries. The result lists are rebuilt once after the loop, not once
            // per entry.
            for (var i = 0; i < 10; i++)
                TestDataGenerator.AddAndEvaluateRandomEntry();
            Application.Event.EventManager.Results.UpdateResultLists();
            LoadSubtitleText();
            Parent?.ShowToast("Competitors added.");
        }

        private void _btn_showDebugCommands_Click(object sender, EventArgs e)
        {
            // The order of the Add calls sets the indices that ea.Which reports below. The first
            // item is 0 and the second is 1, so a new item needs a matching case.
            var arrayAdapter = new ArrayAdapter<string>(Parent, Resource.Layout.support_simple_spinner_dropdown_item);
            arrayAdapter.Add("Delete all cached event files");
            arrayAdapter.Add("Reset feature flags");

            var builder = new AlertDialog.Builder(Parent);
            builder.SetCancelable(true);
            builder.SetAdapter(arrayAdapter, (s, ea) =>
            {
                switch (ea.Which)
                {
                    case 0:
                        Application.Center.OcadFileManager.DeleteAllCachedFilesForDebugging();
                        break;
                    case 1:
                        // GenerateAllDefaultEntries is the only shown reader of this flag.
                        // Clearing it therefore drops the map block the next time the entries are
                        // built, not from the list already on screen.
                        Application.AppManager.Settings.EnableFeatureOcadImport = false;
                        break;
                }
            });

            // Skips showing the dialog while the hosting activity is finishing, since it would be
            // attached to a window that is going away.
            if (!Parent.IsFinishing)
                builder.Show();
        }

        #endregion

        // ################################################################################
        // Content updating
        // ################################################################################
        #region Content updating

        private void SubscribeToDatabaseEventChanged()
        {
            Application.Event.EventDatabase.DatabaseEventRecordChanged -= EventDatabase_DatabaseEventRecordChanged;
            Application.Event.EventDatabase.DatabaseEventRecordChanged += EventDatabase_DatabaseEventRecordChanged;
        }

        /// <summary>
        /// This can be raised off the UI thread, so every view change is marshalled through
        /// TryToRunOnUiThread. The two checks are independent. For example, FullRecord and
        /// ClassCourseData match both, so they reload the texts and also run UpdateUiState.
        /// Statistics only reloads the texts, and ResultsUploadState only runs UpdateUiState.
        /// </summary>
        private void EventDatabase_DatabaseEventRecordChanged(object sender, Application.Event.EventDatabase.EventRecordChangedEventArgs e)
        {
            if (e.UpdateType == Application.Event.EventDatabase.EventRecordUpdateType.FullRecord ||
                e.UpdateType == Application.Event.EventDatabase.EventRecordUpdateType.BaseData ||
                e.UpdateType == Application.Event.EventDatabase.EventRecordUpdateType.Statistics ||
                e.UpdateType == Application.Event.EventDatabase.EventRecordUpdateType.ClassCourseData ||
                e.UpdateType == Application.Event.EventDatabase.EventRecordUpdateType.RaceData)
            {
                TryToRunOnUiThread(() =>
                {
                    LoadTitleText();
                    LoadSubtitleText();
                });
            }

            if (e.UpdateType == Application.Event.EventDatabase.EventRecordUpdateType.FullRecord ||
                e.UpdateType == Application.Event.EventDatabase.EventRecordUpdateType.EventSettings ||
                e.UpdateType == Application.Event.EventDatabase.EventRecordUpdateType.ClassCourseData ||
                e.UpdateType == Application.Event.EventDatabase.EventRecordUpdateType.ResultsUploadState)
            {
                TryToRunOnUiThread(UpdateUiState);
            }
        }

        #endregion

        // ################################################################################
        // Top (Title, Subtitle)
        // ################################################################################
        #region Top (Title, Subtitle)

        private void LoadTitleText()
        {
            // The null check covers calls made before OnCreateViewParent has bound the views.
            if (_tvTitle != null)
            {
                _tvTitle.Text = Application.Event.EventManager.EventRecord.Name;
            }
        }

        private void LoadSubtitleText()
        {
            if (_tvSubTitle != null)
            {
                // The text comes from the event manager as one prebuilt string of class,
                // competitor and finisher counts.
                _tvSubTitle.Text = Application.Event.EventManager.Activities.GetClassesAndCompetitorsAndFinishersString();
            }
        }

        #endregion

        // ################################################################################
        // Results
        // ################################################################################
        #region Results

        private void UploadResults()
        {

            // A signed-in user starts the upload straight away on a worker thread. Otherwise the
            // login dialog is shown, and only its success callback starts the upload thread. The
            // early return stops any upload without a sign-in.
            if (!Application.SportidentCenter.CurrentUser.SignedIn)
            {
                Parent?.ShowLoginDialog(null, () =>
                {
                    var loginThread = new Thread(() => TryToUploadResults());
                    loginThread.Start();
                }, null);
                return;
            }

            var thread = new Thread(() => TryToUploadResults());
            thread.Start();
        }

        /// <summary>
        /// Runs on a worker thread. The permission check comes first so a user without the upload
        /// role gets a toast and no change to the UI.
        /// </summary>
        private void TryToUploadResults()
        {
            if (!Application.SportidentCenter.CurrentUser.MayUploadResults)
            {
                TryToRunOnUiThread(() => { Parent?.ShowToast(Resources.GetString(Resource.String.user_management_role_insufficient_for_action)); });
                return;
            }

            // The flag is set and the UI refreshed before the blocking upload, so the sync icon
            // and disabled button show while it runs.
            _publishResultsInProgress = true;
            TryToRunOnUiThread(UpdateUiState);

            // Blocks this worker thread until the results manager reports success or failure.
            // Parent is passed through to that call.
            var success = Application.Event.EventManager.Results.TryToUploadResults(Parent);

            _publishResultsInProgress = false;
            TryToRunOnUiThread(() =>
            {
                UpdateUiState();

                // This is set after UpdateUiState has drawn the normal upload-state icon, so the
                // warning is not overwritten. It lasts until the next refresh.
                if (!success)
                    _imgCloudStatus.SetImageResource(Resource.Drawable.shield_warning_outline_384);
            });
        }

        #endregion Results

        // ################################################################################
        // Synchronise competitor database
        // ################################################################################
        #region Competitor Database

        private void TryToSynchroniseCompetitorDatabase()
        {
            // Runs on a worker thread. Disabling the sync button is posted to the UI thread so a
            // second click cannot start another sync while this one runs.
            TryToRunOnUiThread(() =>
            {
                if (_adapter_syncStatus.ViewGroupsStatus.Count <= 0)
                    return;

                var viewGroup = _adapter_syncStatus.ViewGroupsStatus[ITEM_ID_COMPETITOR_DB];
                if (viewGroup.Button1 == null)
                    return;
                viewGroup.Button1.Enabled = false;
            });

            // The download runs before the upload, one after the other on this thread.
            Application.CompetitorDatabaseManager.DownloadCompetitorDatabases();
            Application.CompetitorDatabaseManager.UploadCompetitorDatabases();

            TryToRunOnUiThread(() =>
            {
                // Redraws the competitor database block, which re-enables its button according to
                // the user's permission and shows the new last-sync time.
                UpdateUiState();
            });
        }

        #endregion Competitor Database

        // ################################################################################
        // UI-Control
        // ################################################################################
        #region UI-Control

        private void UpdateUiState()
        {
            // Returns early when there are no blocks. Competitor database and map blocks are
            // refreshed before the results block, so they update even when the results view is not
            // inflated yet.
            if (_adapter_syncStatus.ViewGroupsStatus.Count <= 0)
                return;

            InitialiseSyncStateCompetitorDatabase();
            InitialiseSyncStateMap();

            // The indexer relies on GenerateAllDefaultEntries always adding the results key.
            var blockResults = _adapter_syncStatus.ViewGroupsStatus[ITEM_ID_RESULTS];
            if (!blockResults.IsViewGroupInflated)
                return;

            // Line2 starts hidden and is shown again below only when a signed-in user lacks the
            // upload role.
            blockResults.Line2.Visibility = ViewStates.Gone;

            // The testing controls are only hidden here. When testing is enabled they keep the
            // visibility set by the layout.
            if (!Application.AppManager.Settings.TestingEnabled)
            {
                _ll_testingSeparator.Visibility = ViewStates.Gone;
                _ll_testing.Visibility = ViewStates.Gone;
            }

            // An event not linked with the center cannot upload, so the button is disabled and the
            // block shows the cloud-off image. The header icon is not changed in this branch.
            if (!Application.Event.EventManager.EventRecord.EventSettings.IsLinkedWithCenter)
            {
                blockResults.Button1.Enabled = false;
                blockResults.Line1.Text = Resources.GetString(Resource.String.base_service_event_is_not_linked_with_center);
                blockResults.ImageView.SetImageResource(Resource.Drawable.cloud_off_outline_384);
            }
            else
            {
                blockResults.Button1.Enabled = true;

                // A signed-in user without the upload role sees the Line2 notice and a disabled
                // button. A user who is not signed in keeps an enabled button, and UploadResults
                // asks them to log in.
                if (Application.SportidentCenter.CurrentUser.SignedIn && !Application.SportidentCenter.CurrentUser.MayUploadResults)
                {
                    blockResults.Line2.Visibility = ViewStates.Visible;
                    blockResults.Button1.Enabled = false;
                }
                else
                {
                    blockResults.Line2.Visibility = ViewStates.Gone;
                    blockResults.Button1.Enabled = true;
                }

                blockResults.Button1.Visibility = ViewStates.Visible;

                // The three upload states each set Line1 and the icon pair. UpToDate shows a
                // check, while OutOfDate and any other state show the upload icon with different
                // texts.
                if (Application.Event.EventManager.EventRecord.ResultsUploadState == EventRecord.UploadState.UpToDate)
                {
                    blockResults.Line1.Text = Resources.GetString(Resource.String.fragment_service_msg_results_up_to_date);
                    _imgCloudStatus.SetImageResource(Resource.Drawable.cloud_check_outline_384);
                    blockResults.ImageView.SetImageResource(Resource.Drawable.cloud_check_outline_384);
                }
                else if (Application.Event.EventManager.EventRecord.ResultsUploadState == EventRecord.UploadState.OutOfDate)
                {
                    blockResults.Line1.Text = Resources.GetString(Resource.String.fragment_service_msg_new_results_available_to_upload);
                    _imgCloudStatus.SetImageResource(Resource.Drawable.cloud_upload_outline_384);
                    blockResults.ImageView.SetImageResource(Resource.Drawable.cloud_upload_outline_384);
                }
                else
                {
                    blockResults.Line1.Text = Resources.GetString(Resource.String.fragment_service_msg_no_results_yet_to_be_uploaded);
                    _imgCloudStatus.SetImageResource(Resource.Drawable.cloud_upload_outline_384);
                    blockResults.ImageView.SetImageResource(Resource.Drawable.cloud_upload_outline_384);
                }
            }

            // Checked last so the in-progress look overrides whatever the branches above chose.
            // Only a publish changes the button caption. An in-progress delete keeps the existing
            // caption.
            if (_publishResultsInProgress || _deleteResultsInProgress)
            {
                _imgCloudStatus.SetImageResource(Resource.Drawable.cloud_sync_outline_384);
                blockResults.ImageView.SetImageResource(Resource.Drawable.cloud_sync_outline_384);
                blockResults.Button1.Enabled = false;

                if (_publishResultsInProgress)
                    blockResults.Button1.Text = Resources.GetString(Resource.String.fragment_service_msg_results_in_progress);
            }
            else
            {
                blockResults.Button1.Text = GetString(Resource.String.button_caption_upload);
            }
        }

        /// <summary>
        /// Builds the keyed blocks the adapter shows. The map block exists only while the OCAD
        /// import feature flag is on. Results and competitor database blocks are always present.
        /// </summary>
        private Dictionary<string, ViewGroupStatus> GenerateAllDefaultEntries()
        {
            var dict = new Dictionary<string, ViewGroupStatus>();

            if (Application.AppManager.Settings.EnableFeatureOcadImport)
            {
                dict.Add(ITEM_ID_MAP, new ViewGroupStatus());
            }
            dict.Add(ITEM_ID_RESULTS, new ViewGroupStatus());
            dict.Add(ITEM_ID_COMPETITOR_DB, new ViewGroupStatus());
            return dict;

        }

        /// <summary>
        /// Called by the adapter with a block key once that block's view exists. The key picks the
        /// method that fills in the block. UpdateUiState skips blocks that are not inflated, so
        /// this is where each block first gets its content.
        /// </summary>
        private void _adapter_rv_syncStatus_ViewGroupStatusInflated(object sender, string e)
        {
            switch (e)
            {
                case ITEM_ID_COMPETITOR_DB:
                    InitialiseSyncStateCompetitorDatabase();
                    break;
                case ITEM_ID_RESULTS:
                    InitialiseSyncStateResults();
                    break;
                case ITEM_ID_MAP:
                    InitialiseSyncStateMap();
                    break;
                case ITEM_ID_STARTLIST:
                    InitialiseSyncStateStartlist();
                    break;
                case ITEM_ID_BACKUP:
                    InitialiseSyncStateBackup();
                    break;
            }
        }

        /// <summary>
        /// Returns without changes when the block is missing or not inflated, so it is safe to call
        /// from UpdateUiState at any time.
        /// </summary>
        private void InitialiseSyncStateCompetitorDatabase()
        {
            if (!_adapter_syncStatus.ViewGroupsStatus.ContainsKey(ITEM_ID_COMPETITOR_DB))
                return;

            var block = _adapter_syncStatus.ViewGroupsStatus[ITEM_ID_COMPETITOR_DB];
            if (!block.IsViewGroupInflated)
                return;

            block.Title.Text = ((Android.Content.Context)Activity).GetString(Resource.String.base_competitor_database);

            var lastSync = Application.Event.StaticDatabase.GetCompetitorDatabasesLastSyncDateTime();
            // DateTime.MinValue means no sync has happened. The text then depends on whether any
            // competitor database exists: with none, it reports that none was added; otherwise it
            // shows "not yet" in the last-sync template.
            if (lastSync == DateTime.MinValue)
            {
                var databaseRecords = Application.Event.StaticDatabase.GetAllCompetitorDatabaseRecords();
                if (databaseRecords == null || databaseRecords.Count == 0)
                {
                    block.Line1.Text = ((Android.Content.Context)Activity).GetString(Resource.String.base_no_competitor_database_added);
                }
                else
                {
                    block.Line1.Text = string.Format(((Android.Content.Context)Activity).GetString(Resource.String.template_last_sync),
                                                    ((Android.Content.Context)Activity).GetString(Resource.String.base_not_yet));
                }
            }
            else
            {
                // Converts the stored time to local time and formats it with the invariant culture
                // as year-month-day hours:minutes, so the layout does not follow the device
                // locale.
                block.Line1.Text = string.Format(((Android.Content.Context)Activity).GetString(Resource.String.template_last_sync),
                    lastSync.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            }

            // The button is disabled only for a signed-in user without the sync role. Users who
            // are not signed in keep it enabled.
            if (Application.SportidentCenter.CurrentUser.SignedIn && !Application.SportidentCenter.CurrentUser.MaySynchronizeCompetitorDatabases)
            {
                block.Line2.Text = ((Android.Content.Context)Activity).GetString(Resource.String.user_management_role_insufficient_for_action);
                block.Line2.Visibility = ViewStates.Visible;
                block.Button1.Enabled = false;
            }
            else
            {
                block.Line2.Visibility = ViewStates.Gone;
                block.Button1.Enabled = true;
            }

            block.Button1.Text = ((Android.Content.Context)Activity).GetString(Resource.String.fragment_service_sync_competitor_db);
            // This method runs on every UpdateUiState. Removing the handler first keeps exactly
            // one, so a click starts one sync and not one per refresh.
            block.Button1.Click -= ButtonSyncCompetitorDb_Click;
            block.Button1.Click += ButtonSyncCompetitorDb_Click;

            block.Button2.Visibility = ViewStates.Gone;
            block.ImageView.Visibility = ViewStates.Gone;
        }

        private void ButtonSyncCompetitorDb_Click(object sender, EventArgs e)
        {
            // The sync calls block, so they run on a new thread rather than the UI thread.
            var thread = new Thread(() => TryToSynchroniseCompetitorDatabase());
            thread.Start();
        }

        /// <summary>
        /// Sets the fixed parts of the results block: title, role notice text and click handler. It
        /// then calls UpdateUiState, which fills the state-dependent Line1, icons and button state.
        /// </summary>
        private void InitialiseSyncStateResults()
        {
            if (!_adapter_syncStatus.ViewGroupsStatus.ContainsKey(ITEM_ID_RESULTS))
                return;

            var block = _adapter_syncStatus.ViewGroupsStatus[ITEM_ID_RESULTS];
            if (!block.IsViewGroupInflated)
                return;

            block.Title.Text = ((Android.Content.Context)Activity).GetString(Resource.String.base_results);
            block.Line1.Text = string.Empty;
            block.Line2.Text = ((Android.Content.Context)Activity).GetString(Resource.String.user_management_role_insufficient_for_action);

            block.Button1.Enabled = true;
            block.Button1.Text = ((Android.Content.Context)Activity).GetString(Resource.String.button_caption_upload);
            // Remove-then-add keeps one upload handler if the block is inflated again.
            block.Button1.Click -= ButtonUploadResults_Click;
            block.Button1.Click += ButtonUploadResults_Click;

            block.Button2.Visibility = ViewStates.Gone;

            UpdateUiState();
        }

        private void ButtonUploadResults_Click(object sender, EventArgs e)
        {
            UploadResults();
        }

        /// <summary>
        /// Line1 reports when courses were last imported, using "not yet" when LastImport is
        /// DateTime.MinValue. Line2 reports newer local course and map files. The permission chain
        /// below then decides Line2 visibility and the button state.
        /// </summary>
        private void InitialiseSyncStateMap()
        {
            if (!_adapter_syncStatus.ViewGroupsStatus.ContainsKey(ITEM_ID_MAP))
                return;

            var block = _adapter_syncStatus.ViewGroupsStatus[ITEM_ID_MAP];
            if (!block.IsViewGroupInflated)
                return;

            block.Title.Text = ((Android.Content.Context)Activity).GetString(Resource.String.base_map);

            if (Application.Event.EventManager.EventRecord.ClassCourseData.HasImportedCourses)
            {
                if (Application.Event.EventManager.EventRecord.ClassCourseData.LastImport == DateTime.MinValue)
                {
                    block.Line1.Text = string.Format(((Android.Content.Context)Activity).GetString(Resource.String.template_course_map_imported),
                        ((Android.Content.Context)Activity).GetString(Resource.String.base_not_yet));
                }
                else
                {
                    block.Line1.Text = string.Format(((Android.Content.Context)Activity).GetString(Resource.String.template_course_map_imported),
                        Application.Event.EventManager.EventRecord.ClassCourseData.LastImport.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
                }
            }
            else
            {
                block.Line1.Text = ((Android.Content.Context)Activity).GetString(Resource.String.no_course_data_available_in_event_database);
            }

            block.Button2.Visibility = ViewStates.Gone;

            // The "not yet" text is also used when new local data exists but has a modification
            // time of DateTime.MinValue.
            if (Application.Center.OcadFileManager.IsNewLocalCourseDataAvailable())
            {
                var lastModifiedDateTime = Application.Center.OcadFileManager.GetLocalLatestModificationDateTime();

                block.Line2.Text = string.Format(((Android.Content.Context)Activity).GetString(Resource.String.new_course_and_map_data_available),
                    lastModifiedDateTime == DateTime.MinValue ? ((Android.Content.Context)Activity).GetString(Resource.String.base_not_yet) : lastModifiedDateTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
                block.Line2.Visibility = ViewStates.Visible;
            }
            else
            {
                block.Line2.Visibility = ViewStates.Gone;
            }

            // This chain runs after the new-data notice and has the final say over Line2. An
            // unlinked event hides it, a signed-in user without the download role sees the role
            // notice instead, and otherwise it is hidden with the button enabled.
            if (!Application.Event.EventManager.EventRecord.EventSettings.IsLinkedWithCenter)
            {
                block.Line2.Visibility = ViewStates.Gone;
                block.Button1.Enabled = false;
            }
            else if (Application.SportidentCenter.CurrentUser.SignedIn && !Application.SportidentCenter.CurrentUser.MayDownloadCourseData)
            {
                block.Line2.Text = ((Android.Content.Context)Activity).GetString(Resource.String.user_management_role_insufficient_for_action);
                block.Line2.Visibility = ViewStates.Visible;
                block.Button1.Enabled = false;
            }
            else
            {
                block.Line2.Visibility = ViewStates.Gone;
                block.Button1.Enabled = true;
            }
            block.Button1.Text = ((Android.Content.Context)Activity).GetString(Resource.String.instruction_fragment_get_new_data);
            // Both handlers use remove-then-add because this method runs on every UpdateUiState.
            block.Button1.Click -= ButtonCheckForNewCourseData_Click;
            block.Button1.Click += ButtonCheckForNewCourseData_Click;

            block.Button2.Text = ((Android.Content.Context)Activity).GetString(Resource.String.instruction_fragment_import_data);
            block.Button2.Click -= ButtonImportCourseData_Click;
            block.Button2.Click += ButtonImportCourseData_Click;

            block.ImageView.Visibility = ViewStates.Gone;
        }

        private void ButtonCheckForNewCourseData_Click(object sender, EventArgs e)
        {
            // Returns silently with no message when the current user lacks the download
            // permission.
            if (!Application.SportidentCenter.CurrentUser.MayDownloadCourseData)
                return;

            // Subscribes before starting the check so a quick completion is not missed.
            // Remove-then-add keeps one handler across repeated clicks.
            Application.Center.OcadFileManager.DownloadTaskCompleted -= OcadFileManager_DownloadCompleted;
            Application.Center.OcadFileManager.DownloadTaskCompleted += OcadFileManager_DownloadCompleted;
            try
            {
                // The event id is set before checking for updates, so the check runs for the
                // current event.
                Application.Center.OcadFileManager.SetEvent(Application.Event.EventManager.EventId);
                Application.Center.OcadFileManager.CheckForUpdatesAndStartDownloading();
            }
            catch (Exception ex)
            {
                // Failures are only logged as warnings. The user gets no message, and the block
                // stays as it was.
                MiniReader.Application.Logger.Warn(TAG, nameof(ButtonCheckForNewCourseData_Click), ex);
            }
        }

        /// <summary>
        /// The completion may arrive off the UI thread, so the refresh is posted to it.
        /// </summary>
        private void OcadFileManager_DownloadCompleted(object sender, EventArgs e)
        {
            TryToRunOnUiThread(() =>
            {
                UpdateUiState();
            });
        }

        private void ButtonImportCourseData_Click(object sender, EventArgs e)
        {
            // Asks for confirmation first, because the import replaces earlier imports. Only the
            // confirm action runs ImportCourseData, and cancelling does nothing.
            Parent.ShowConfirmCancelDialog(GetString(Resource.String.base_import_map_and_classes),
                                                      GetString(Resource.String.base_import_map_and_classes_question_remove_previous_imports),
                                                      () => { ImportCourseData(); },
                                                      null);
        }

        private void ImportCourseData()
        {
            // The course data, revision ids and map availability are read before the try block, so
            // failures in these four calls are not caught below.
            CourseData iofCourseData = Application.Center.OcadFileManager.GetCourseData();
            string indexRevisionId = Application.Center.OcadFileManager.GetLocalLatestIndexRevisionId();
            string coursesRevisionId = Application.Center.OcadFileManager.GetLocalLatestCoursesRevisionId();
            bool mapAvailable = Application.Center.OcadFileManager.IsMapAvailableForImport();

            try
            {
                Application.Event.EventManager.Classes.ImportCourseData(iofCourseData, indexRevisionId, coursesRevisionId, mapAvailable);
                // Local files are imported only when the file manager reports that the latest
                // files still need importing.
                if (Application.Center.OcadFileManager.LatestFilesNeedToBeImported())
                {
                    Application.Center.OcadFileManager.TryToImportLocalFiles();
                }

                Parent?.ShowToast(GetString(Resource.String.import_successful));
                // The block is refreshed so the map block shows the new import time.
                TryToRunOnUiThread(UpdateUiState);
            }
            catch (Exception ex)
            {
                MiniReader.Application.Logger.Warn(TAG, nameof(ImportCourseData), ex);
                Parent?.ShowToast(GetString(Resource.String.error_couldnt_import_event_data));
            }
        }

        private void InitialiseSyncStateStartlist()
        {
            // Temporary. => Don't generate option (ViewGroupStatus list empty for this item)
            if (_adapter_syncStatus.ViewGroupsStatus.Count <= 0)
                return;

            var block = _adapter_syncStatus.ViewGroupsStatus[ITEM_ID_STARTLIST];
            if (!block.IsViewGroupInflated)
                return;

            block.Title.Text = ((Android.Content.Context)Activity).GetString(Resource.String.base_startlist);
            // The templates are formatted with an empty string, so their placeholders stay blank.
            block.Line1.Text = string.Format(((Android.Content.Context)Activity).GetString(Resource.String.template_course_map_imported), "");
            block.Line2.Text = string.Format(((Android.Content.Context)Activity).GetString(Resource.String.new_course_and_map_data_available), "");
            block.Button1.Text = ((Android.Content.Context)Activity).GetString(Resource.String.instruction_fragment_get_new_data);
            block.Button2.Text = ((Android.Content.Context)Activity).GetString(Resource.String.instruction_fragment_import_data);
        }

        private void InitialiseSyncStateBackup()
        {
            // Temporary. => Don't generate option (ViewGroupStatus list empty for this item)
            if (_adapter_syncStatus.ViewGroupsStatus.Count <= 0)
                return;

            var block = _adapter_syncStatus.ViewGroupsStatus[ITEM_ID_STARTLIST];
            if (!block.IsViewGroupInflated)
                return;

            block.Title.Text = ((Android.Content.Context)Activity).GetString(Resource.String.base_backup);
            // The template is formatted with an empty string, so no backup time is shown.
            block.Line1.Text = string.Format(((Android.Content.Context)Activity).GetString(Resource.String.template_last_created_backup), "");
            block.Line2.Visibility = ViewStates.Gone;
            block.Button1.Text = ((Android.Content.Context)Activity).GetString(Resource.String.button_caption_upload);
            block.Button2.Visibility = ViewStates.Gone;
        }
        #endregion UI-Control
    }
}
