using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Support.V7.App;
using MiniReader.Application;
using MiniReader.Application.Center;
using MiniReader.Entities.Center;
using MiniReader.Entities.Event;
using MiniReader.Application.Event;
using MiniReader.Adapters;
using Android.Database.Sqlite;
using static MiniReader.Services.CommunicationWrapper;
using MiniReader.Services.Background;
using MiniReader.Services;
using System.Globalization;
using MiniReader.Activities;
using Android.Views.InputMethods;
using Android.Content;
using System.Threading;
using Android.Support.Design.Widget;
using Android.Support.V7.Widget;
using MiniReader.Helpers;
using AlertDialog = Android.Support.V7.App.AlertDialog;

namespace MiniReader.Activities
{
    [Activity(Label = "Orienteering", ScreenOrientation = ScreenOrientation.Locked, LaunchMode = Android.Content.PM.LaunchMode.SingleTask)]
    public class ASessionSelect : ActivityBaseClass
    {
        private const string TAG = "ASessionSelect";

        private int CHECK_FOR_NEW_EVENTS_TIMER_INITIAL_DELAY_MS = 2000;
        private int CHECK_FOR_NEW_EVENTS_TIMER_INTERVAL_MS = 20000;

        Button _btn_connectionStatus;

        FloatingActionButton _fab_newSessionOrEvent;

        Dialog _dialog_loadingEvent;
        LinearLayout _ll_loadingEvent;

        ListView _sessionEventsListView;
        ListSessionAdapter _sessionEventsListViewAdapter;

        BackgroundServiceHelper _backgroundServiceHelper;

        System.Threading.Timer _checkForNewEventsTimer;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            Logger.Debug(TAG, "OnCreate", "Begin");

            try
            {
                base.OnCreate(savedInstanceState);
            }
            catch (System.Exception ex)
            {
                Logger.Warn(TAG, "OnCreate", ex, "Fatal initialization exception: base.OnCreate()");
                throw ex;
            }

            try
            {
                // Set the theme to override the startup theme and actually show the contens.
                #if ENABLE_SPORTIDENTER
                SetTheme(Resource.Style.Base_Theme_Sportidenter_Main);
                #elif ENABLE_ORIENTEERING
                SetTheme(Resource.Style.Base_Theme_Orienteering_Main);
                #elif ENABLE_SIREADER
                SetTheme(Resource.Style.Base_Theme_SIReader_Main);
                #elif ENABLE_ORION
                SetTheme(Resource.Style.Base_Theme_Orion_Main);
                #elif ENABLE_ORION_DEV
                SetTheme(Resource.Style.Base_Theme_Orion_Main);
                #elif ENABLE_SPORTIDENT
                SetTheme(Resource.Style.Base_Theme_SportIdent_Main);
                #else
                SetTheme(Resource.Style.Base_Theme_MiniReader_Main);
                #endif
            }
            catch (System.Exception ex)
            {
                Logger.Warn(TAG, "OnCreate", ex, "Fatal initialization exception: SetTheme()");
                throw ex;
            }

            if (savedInstanceState == null)
            {
                ShowAppIntroIfRequired();

                TryToSelectSportidentPrinter();

                TryToInitializeDatabases();

                Thread initializeServicesThread = new Thread(() => { TryToLoginWithRefreshToken(AppManager.Settings.SportidentCenterOAuthRefreshToken); });
                initializeServicesThread.Start();
            }

            try
            {
                SetContentView(Resource.Layout.A_SessionSelect);

                var toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
                SetSupportActionBar(toolbar);
                SetActivityTitle(AppManager.AppTitle);
            }
            catch (System.Exception ex)
            {
                Logger.Warn(TAG, "OnCreate", ex, "Initialization exception: View setup exception");
                throw ex;
            }

            _btn_connectionStatus = FindViewById<Button>(Resource.Id.btn_connectionStatus);

            _fab_newSessionOrEvent = FindViewById<FloatingActionButton>(Resource.Id.fab_newSessionOrEvent);
            _fab_newSessionOrEvent.Click += _fab_newSessionOrEvent_Click;

            _sessionEventsListView = FindViewById<ListView>(Resource.Id.listView_sessionEvents);
            _sessionEventsListView.ItemClick += SessionListView_ItemClick;
            _sessionEventsListView.ItemLongClick += SessionListView_ItemLongClick;

            _sessionEventsListViewAdapter = new ListSessionAdapter(LayoutInflater);

            _ll_loadingEvent = FindViewById<LinearLayout>(Resource.Id.loadingControls_layout);
            _ll_loadingEvent.Visibility = ViewStates.Visible;
        }

        protected override void OnStart()
        {
            base.OnStart();

            OnStartForNC();
        }

        protected override void OnResume()
        {
            Logger.Info(TAG, "OnResume", "Begin",
                new Dictionary<string, string>
                {
                    { "ScreenOrientation", AndroidHelper.GetScreenOrientation(this).ToString() },
                });

            base.OnResume();

            OnResumeForNC();

            Thread initializeDataThread = new Thread(() => 
            {
                LoadSessionsFromDatabase();
            });
            initializeDataThread.Start();

            if (AppManager.AppVariant == AppVariant.Orienteering
                ||
                AppManager.AppVariant == AppVariant.MiniReader)
            {
                if (_checkForNewEventsTimer == null)
                {
                    _checkForNewEventsTimer = new System.Threading.Timer(_checkForNewEventsTimer_Tick, null, CHECK_FOR_NEW_EVENTS_TIMER_INITIAL_DELAY_MS, Timeout.Infinite);
                }
                else
                {
                    _checkForNewEventsTimer.Change(CHECK_FOR_NEW_EVENTS_TIMER_INITIAL_DELAY_MS, Timeout.Infinite);
                }
            }
        }

        protected void _checkForNewEventsTimer_Tick(object state)
        {
            if (!SportidentCenter.CurrentUser.SignedIn)
            {
                _checkForNewEventsTimer.Change(CHECK_FOR_NEW_EVENTS_TIMER_INTERVAL_MS, Timeout.Infinite);

                return;
            }

            var lastCheckForNewEvents = AppManager.Settings.LastCheckForNewEvents;
            var now = System.DateTime.Now;
            var events = SportidentCenter.Event.GetEventsNotLinkedWithApp(0, 10, true, AppManager.Settings.LastCheckForNewEvents);

            if (events == null || events.Length == 0)
            {
                _checkForNewEventsTimer.Change(CHECK_FOR_NEW_EVENTS_TIMER_INTERVAL_MS, Timeout.Infinite);

                return;
            }

            if (_dialog_loadingEvent != null)
            {
                return;
            }

            AppManager.Settings.LastCheckForNewEvents = now;

            if (events.Length == 1)
            {
                ShowYesNoDialog(
                    string.Format(BaseContext.GetString(Resource.String.asessionselect_startup_dialog_new_event_found_single), events[0].name),
                    BaseContext.GetString(Resource.String.asessionselect_startup_dialog_show_details),
                    () => 
                    {
                        ImportAndOpenEvent(events[0].id);
                    },
                    () =>
                    {
                        _checkForNewEventsTimer.Change(CHECK_FOR_NEW_EVENTS_TIMER_INTERVAL_MS, Timeout.Infinite);
                    });

                return;
            }

            ShowYesNoDialog(BaseContext.GetString(Resource.String.asessionselect_startup_dialog_new_events_found_multi),
                BaseContext.GetString(Resource.String.asessionselect_startup_dialog_show_events),
                () =>
                {
                    ShowImportCenterEventsDialog(events);
                },
                () =>
                {
                    _checkForNewEventsTimer.Change(CHECK_FOR_NEW_EVENTS_TIMER_INTERVAL_MS, Timeout.Infinite);
                });
        }

        protected override void OnPause()
        {
            base.OnPause();

            if (_checkForNewEventsTimer != null)
            {
                _checkForNewEventsTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        protected override void OnStop()
        {
            CloseLoadingDialog();

            TryToUnbindService();

            base.OnStop();
        }

        protected override void OnDestroy()
        {
            Logger.Info(TAG, "OnDestroy", "Begin",
                new Dictionary<string, string>
                {
                    { "IsFinishing", this.IsFinishing.ToString() },
                });

            TryToUnbindService();

            base.OnDestroy();
        }

        public override void OnBackPressed()
        {
            TerminateService();

            base.OnBackPressed();
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.menu_A_SessionSelect, menu);
            return base.OnCreateOptionsMenu(menu);
        }

        private void _fab_newSessionOrEvent_Click(object sender, EventArgs e)
        {
            switch (AppManager.AppVariant)
            {
                case AppVariant.MobileReader:
                    Ns_Click(sender, e);

                    break;
                case AppVariant.Orienteering:
                    Ne_Click(sender, e);

                    break;
                default:
                    ShowAddSessionOrEventDialog();

                    break;
            }
        }

        private void Ns_Click(object sender, EventArgs e)
        {
            OpenNewSession();
        }

        private void Ne_Click(object sender, EventArgs e)
        {
            ShowAddTrainingOrCompetitionDialog();
        }

        private void SessionListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            ListSessionAdapter.SessionEventEntries item = _sessionEventsListViewAdapter.GetSessionEventEntryByIndex(e.Position);

            ShowLoadingDialog(item.Type);

            if (item.Type == EventRecord.EventRecordType.MobileReader)
            {
                OpenMobileReaderSession(item.EventId);
            }
            else
            {
                OpenEvent(item.EventId);
            }
        }

        private void SessionListView_ItemLongClick(object sender, AdapterView.ItemLongClickEventArgs e)
        {
            ListSessionAdapter.SessionEventEntries item = _sessionEventsListViewAdapter.GetSessionEventEntryByIndex(e.Position);

            ShowDeleteDialog(item);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Resource.Id.action_user_account:
                    Intent iau = new Intent();
                    iau.SetClass(BaseContext, typeof(AUserAccount));
                    StartActivity(iau);

                    break;
                case Resource.Id.action_settings:
                    Intent isa = new Intent();
                    isa.SetClass(BaseContext, typeof(ASettings));
                    StartActivity(isa);

                    break;
                case Resource.Id.action_about:
                    Intent iabout = new Intent();
                    iabout.SetClass(BaseContext, typeof(AAbout));
                    StartActivity(iabout);

                    break;

                case Android.Resource.Id.Home:
                    OnBackPressed();

                    break;

                default:
                    break;
            }

            return base.OnOptionsItemSelected(item);
        }

        private void CommunicationExtension_SetupStateChanged(object sender, CommunicationExtension.SetupStateChangedEventArgs e)
        {
            UpdateDeviceStatus(e.SetupState);
        }

        private void TryToSelectSportidentPrinter()
        {
            if (!string.IsNullOrEmpty(AppManager.Settings.PrinterAddress))
            {
                return;
            }

            try
            {
                MiniReader.Application.Printing.BluetoothPrinter printer = MiniReader.Application.Printing.BluetoothPrinter.GetDefaultBluetoothPrinter();
                if (printer != null)
                {
                    AppManager.Settings.PrinterAddress = printer.Device.Address;
                    AppManager.Settings.PrinterLabel = printer.Label;
                }
            }
            catch (Exception)
            { 
                // Ignore all exceptions, printing is not mandatory
            }
        }

        private void TryToInitializeDatabases()
        {
            try
            {
                InitializeDatabases();
            }
            catch (Exception ex)
            {
                Logger.Warn(TAG, "TryToInitializeDatabases", ex);

                ShowToast("Something went wrong: " + ex.Message);
            }
        }

        private void InitializeDatabases()
        {
            EventDatabase.Initialize();
        }

        private void TryToLoginWithRefreshToken(string refreshToken)
        {
            if (SportidentCenter.CurrentUser.SignedIn
                ||
                string.IsNullOrEmpty(AppManager.Settings.SportidentCenterOAuthRefreshToken))
            {
                return;
            }

            try
            {
                SportidentCenter.LoginWithRefreshToken(refreshToken);
                if (SportidentCenter.CurrentUser.SignedIn)
                {
                    Logger.Info(TAG, "TryToLoginWithRefreshToken", "Login successful.", null);
                }
                else
                {
                    Logger.Info(TAG, "TryToLoginWithRefreshToken", "Login failed.", null);
                }
            }
            catch (AppIsOutOfDateException)
            {
                Logger.Info(TAG, "TryToLoginWithRefreshToken", "Login failed. App is out of date.", null);
            }
            catch (Exception ex)
            {
                Logger.Warn(TAG, "TryToLoginWithRefreshToken", ex);
            }
        }

        private void ShowAppIntroIfRequired()
        {
            if (AppManager.AppVariant == AppVariant.Orienteering
                &&
                AppManager.Settings.ShowAppIntroOnStartup)
            {
                AppManager.Settings.ShowAppIntroOnStartup = false;

                ShowAppIntro();
            }
        }

        private void TerminateService()
        {
            StartServiceWithStopFlag();
        }

        private void StartServiceWithStopFlag()
        {
            Intent serviceIntent = new Intent();
            serviceIntent.PutExtra("STOP_SERVICE_FLAG", true);

            BackgroundServiceHelper.StartService(this, serviceIntent);
        }

        private void TryToUnbindService()
        {
            try
            {
                _backgroundServiceHelper.UnbindService();
            }
            catch
            {

            }
        }

        private void OnStartForNC()
        {
            BindToServiceForDisplayState();
        }

        private void OnResumeForNC()
        {
            UpdateDeviceStatus();
        }

        private void BindToServiceForDisplayState()
        {
            if (_backgroundServiceHelper == null)
            {
                _backgroundServiceHelper = new BackgroundServiceHelper(this);
            }

            _backgroundServiceHelper.ExecuteOrBindAndExecuteIfNessesary(() => { RegisterForDisplayState(); }, this);
        }

        private void RegisterForDisplayState()
        {
            if (_backgroundServiceHelper == null
                ||
                !_backgroundServiceHelper.IsBound
                ||
                _backgroundServiceHelper.BackgroundService == null)
            {
                return;
            }

            _backgroundServiceHelper.BackgroundService.CommunicationExtension.GetIsDeviceStillResponding();
            UpdateDeviceStatus(_backgroundServiceHelper.BackgroundService.CommunicationExtension.GetSetupState());

            _backgroundServiceHelper.BackgroundService.CommunicationExtension.SetupStateChanged -= CommunicationExtension_SetupStateChanged;
            _backgroundServiceHelper.BackgroundService.CommunicationExtension.SetupStateChanged += CommunicationExtension_SetupStateChanged;
        }

        private void LoadSessionsFromDatabase()
        {
            try
            {
                InitializeDatabases();
            }
            catch (Exception ex)
            {
                Logger.Error(TAG, "LoadSessionsFromDatabase", ex);
                RunOnUiThread(() =>
                {
                    _ll_loadingEvent.Visibility = ViewStates.Gone;
                });
                return;
            }

            List<ListSessionAdapter.SessionEventEntries> sessionsAndEventsList = new List<ListSessionAdapter.SessionEventEntries>();

            if (AppManager.AppVariant == AppVariant.Orienteering
                ||
                AppManager.AppVariant == AppVariant.MiniReader)
            {
                AddEventsToList(sessionsAndEventsList);
            }

            if (AppManager.AppVariant == AppVariant.MobileReader
                ||
                AppManager.AppVariant == AppVariant.MiniReader)
            {
                AddSessionsToList(sessionsAndEventsList);
            }

            sessionsAndEventsList.Sort((a, b) =>
            {
                if (a.Time != b.Time)
                {
                    return (a.Time > b.Time) ? -1 : 1;
                }

                return (a.LastModifiedDate > b.LastModifiedDate) ? -1 : 1;
            });

            if (_sessionEventsListViewAdapter == null)
            {
                _sessionEventsListViewAdapter = new ListSessionAdapter(LayoutInflater);
            }
            
            RunOnUiThread(() =>
            {
                _sessionEventsListViewAdapter.SetDataList(sessionsAndEventsList);
                _sessionEventsListView.Adapter = _sessionEventsListViewAdapter;
                _ll_loadingEvent.Visibility = ViewStates.Gone;
            });
        }

        private void AddEventsToList(List<MiniReader.Adapters.ListSessionAdapter.SessionEventEntries> list)
        {
            List<EventRecord> eventRecords = EventDatabase.GetEventRecords(EventRecord.EventRecordType.Orienteering);

            if (eventRecords != null)
            {
                foreach (EventRecord eventRecord in eventRecords)
                {
                    if (eventRecord.EventSettings.IsLinkedWithCenter
                        &&
                        eventRecord.EventSettings.UseStagingEnvironment != AppManager.Settings.UseStagingEnvironment)
                    {
                        continue;
                    }

                    string title = eventRecord.Name ?? "";
                    int numberOfRunners = eventRecord.NumberOfEntryRecords;
                    string subTitle = eventRecord.StartDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                            + " / "
                            + Resources.GetQuantityString(Resource.Plurals.asessionselect_subtitle_runners, numberOfRunners, numberOfRunners);
                    list.Add(new ListSessionAdapter.SessionEventEntries() { Type = eventRecord.Type, Title = title, SubTitle = subTitle, EventId = eventRecord.Id, Time = eventRecord.StartDateUnix, LastModifiedDate = eventRecord.LastModifiedDateUnix, });
                }
            }
        }

        private void AddSessionsToList(List<MiniReader.Adapters.ListSessionAdapter.SessionEventEntries> list)
        {
            List<EventRecord> eventRecords = EventDatabase.GetEventRecords(EventRecord.EventRecordType.MobileReader);

            if (eventRecords != null)
            {
                foreach (EventRecord eventRecord in eventRecords)
                {
                    if (eventRecord.EventSettings.IsLinkedWithCenter
                        &&
                        eventRecord.EventSettings.UseStagingEnvironment != AppManager.Settings.UseStagingEnvironment)
                    {
                        continue;
                    }

                    string title = eventRecord.Name ?? "";
                    int numberOfReadouts = eventRecord.NumberOfCardDataRecords;
                    string lastAccess = eventRecord.LastModifiedDate.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                    string subTitle = lastAccess
                            + " / "
                            + Resources.GetQuantityString(Resource.Plurals.asessionselect_subtitle_readouts, numberOfReadouts, numberOfReadouts);
                    list.Add(new ListSessionAdapter.SessionEventEntries() { Type = eventRecord.Type, Title = title, SubTitle = subTitle, EventId = eventRecord.Id, Time = eventRecord.StartDateUnix, LastModifiedDate = eventRecord.LastModifiedDateUnix, });
                }
            }
        }

        private void UpdateDeviceStatus()
        {
            if (_backgroundServiceHelper == null
                ||
                !_backgroundServiceHelper.IsBound
                ||
                _backgroundServiceHelper.BackgroundService == null)
            {
                return;
            }

            UpdateDeviceStatus(_backgroundServiceHelper.BackgroundService.CommunicationExtension.GetSetupState());
        }

        private void UpdateDeviceStatus(CommunicationExtension.DeviceSetupState setupState)
        {
            SPORTident.Communication.ProductFamily deviceSeriesType = SPORTident.Communication.ProductFamily.Unknown;
            int numberOfDevices = 0;
            int numberOfConnectedDevices = 0;

            CommunicationExtension communicationExtension = _backgroundServiceHelper?.BackgroundService?.CommunicationExtension;

            // Group devices by type
            if (communicationExtension != null)
            {
                bool mixed = false;

                CommunicationExtension.Device[] devices = communicationExtension.GetDevices();
                numberOfDevices = devices.Length;

                foreach (CommunicationExtension.Device device in devices)
                {
                    if (device.SportidentDevice == null)
                    {
                        mixed = true;
                        continue;
                    }

                    if (device.SetupState == SetupState.Connected)
                    {
                        numberOfConnectedDevices++;
                    }

                    if (deviceSeriesType != SPORTident.Communication.ProductFamily.Unknown
                        &&
                        deviceSeriesType != device.SportidentDevice.Product.ProductFamily)
                    {
                        if (deviceSeriesType == SPORTident.Communication.ProductFamily.SICard9
                            && 
                            device.SportidentDevice.Product.ProductFamily != SPORTident.Communication.ProductFamily.SICard10And11
                            ||
                            deviceSeriesType == SPORTident.Communication.ProductFamily.SICard10And11
                            &&
                            device.SportidentDevice.Product.ProductFamily != SPORTident.Communication.ProductFamily.SICard9)
                        {
                            mixed = true;
                        }
                    }

                    deviceSeriesType = device.SportidentDevice.Product.ProductFamily;
                }

                if (mixed)
                {
                    deviceSeriesType = SPORTident.Communication.ProductFamily.Unknown;
                }
            }

            RunOnUiThread(() =>
            {
                string stateText = "";
                Android.Content.Res.ColorStateList stateBackgroundList = null;

                switch (setupState)
                {
                    case CommunicationExtension.DeviceSetupState.Connected:

                        if (deviceSeriesType == SPORTident.Communication.ProductFamily.SiTag)
                        {
                            stateText = BaseContext.GetString(Resource.String.asessionselect_device_connected_siTag);
                        }
                        else if (deviceSeriesType == SPORTident.Communication.ProductFamily.SICard10And11
                            ||
                            deviceSeriesType == SPORTident.Communication.ProductFamily.SICard9)
                        {
                            stateText = BaseContext.GetString(Resource.String.asessionselect_device_connected_siCard11);
                        }
                        else
                        {
                            stateText = BaseContext.GetString(Resource.String.asessionselect_device_connected_siCard);
                        }

                        if (numberOfDevices > 1)
                        {
                            stateText += string.Format(" ({0}/{1})", numberOfConnectedDevices, numberOfDevices);
                        }

                        stateBackgroundList = Android.Content.Res.ColorStateList.ValueOf(new Android.Graphics.Color(Android.Support.V4.Content.ContextCompat.GetColor(this, Resource.Color.connectiongreen)));

                        break;

                    case CommunicationExtension.DeviceSetupState.Connecting:

                        stateText = BaseContext.GetString(Resource.String.asessionselect_device_connecting);
                        stateBackgroundList = Android.Content.Res.ColorStateList.ValueOf(new Android.Graphics.Color(Android.Support.V4.Content.ContextCompat.GetColor(this, Resource.Color.connectingorange)));

                        break;

                    case CommunicationExtension.DeviceSetupState.Disconnected:

                        stateText = BaseContext.GetString(Resource.String.asessionselect_device_disconnected);
                        stateBackgroundList = Android.Content.Res.ColorStateList.ValueOf(new Android.Graphics.Color(Android.Support.V4.Content.ContextCompat.GetColor(this, Resource.Color.disconnectred)));

                        break;
                }

                _btn_connectionStatus.Text = stateText;

                if (stateBackgroundList != null)
                {
                    _btn_connectionStatus.BackgroundTintList = stateBackgroundList;
                }
            });
        }

        private void ShowLoadingDialog(EventRecord.EventRecordType eventEntryType)
        {
            View v = LayoutInflater.Inflate(Resource.Layout.Dialog_Loading, null);

            if (eventEntryType == EventRecord.EventRecordType.MobileReader)
            {
                v.FindViewById<TextView>(Resource.Id.loadingHeader).Text = Resources.GetString(Resource.String.asessionselect_loading_readout);
            }
            else
            {
                v.FindViewById<TextView>(Resource.Id.loadingHeader).Text = Resources.GetString(Resource.String.asessionselect_loading_event);
            }

            AlertDialog.Builder alert = new AlertDialog.Builder(this);
            alert.SetView(v);

            if (_dialog_loadingEvent != null)
            {
                return;
            }

            _dialog_loadingEvent = alert.Create();
            _dialog_loadingEvent.SetCancelable(false);

            _dialog_loadingEvent.Show();
        }

        private void CloseLoadingDialog()
        {
            if (_dialog_loadingEvent != null)
            {
                _dialog_loadingEvent.Cancel();
                _dialog_loadingEvent = null;
            }
        }

        private void ShowAddSessionOrEventDialog()
        {
            AlertDialog dlgAlert = new AlertDialog.Builder(this).Create();
            dlgAlert.SetTitle(Resources.GetString(Resource.String.asessionselect_new_session_dialog_title));

            View v = LayoutInflater.Inflate(Resource.Layout.Dialog_NewSession, null);
            LinearLayout llNs = v.FindViewById<LinearLayout>(Resource.Id.ll_newSession);
            LinearLayout llNe = v.FindViewById<LinearLayout>(Resource.Id.ll_newEvent);

            llNs.Click += (s, e) =>
            {
                dlgAlert.Dismiss();
                Ns_Click(s, e);
            };
            llNe.Click += (s, e) =>
            {
                dlgAlert.Dismiss();
                Ne_Click(s, e);
            };

            dlgAlert.SetCancelable(true);
            dlgAlert.SetView(v);

            dlgAlert.Show();
        }

        private void ShowAddTrainingOrCompetitionDialog()
        {
            AlertDialog dlgAlert = new AlertDialog.Builder(this).Create();
            dlgAlert.SetTitle(Resources.GetString(Resource.String.asessionselect_new_event_dialog_title));

            View v = LayoutInflater.Inflate(Resource.Layout.Dialog_NewEvent, null);
            LinearLayout llNt = v.FindViewById<LinearLayout>(Resource.Id.ll_newTraining);
            LinearLayout llNc = v.FindViewById<LinearLayout>(Resource.Id.ll_newCompetition);
            LinearLayout llOe = v.FindViewById<LinearLayout>(Resource.Id.ll_openEvent);

            llNt.Click += (s, e) =>
            {
                dlgAlert.Dismiss();
                ShowInitialTrainingConfiguration();
            };
            llNc.Click += (s, e) =>
            {
                dlgAlert.Dismiss();
                OpenNewCompetition();
            };
            llOe.Click += (s, e) =>
            {
                dlgAlert.Dismiss();
                ShowImportCenterEventsDialogOrLogin();
            };

            dlgAlert.SetCancelable(true);
            dlgAlert.SetView(v);

            dlgAlert.Show();
        }

        private void ShowInitialTrainingConfiguration()
        {
            AlertDialog dlgAlert = new AlertDialog.Builder(this).Create();
            dlgAlert.SetTitle(Resources.GetString(Resource.String.asessionselect_training_config_dialog_title));

            View v = LayoutInflater.Inflate(Resource.Layout.Dialog_TrainingConfiguration, null);
            var eventName = v.FindViewById<EditText>(Resource.Id.et_title);
            eventName.SetText(string.Format(Resources.GetString(Resource.String.asessionselect_training_config_dialog_default_title), string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", DateTime.Now)), TextView.BufferType.Editable);
            var publishLiveResults = v.FindViewById<Switch>(Resource.Id.sw_publishLiveResults);
            var sw_showInPublicLists = v.FindViewById<Switch>(Resource.Id.sw_showInPublicLists);
            publishLiveResults.CheckedChange += (s, e) =>
            {
                if (e.IsChecked)
                {
                    if (SportidentCenter.CurrentUser.SignedIn
                        &&
                        !SportidentCenter.CurrentUser.MayUploadResults
                        )
                    {
                        ShowToast(BaseContext.Resources.GetString(Resource.String.asettings_option_no_permissions_to_upload_results));
                    }

                    sw_showInPublicLists.Enabled = true;
                }
                else
                {
                    sw_showInPublicLists.Enabled = false;
                    sw_showInPublicLists.Checked = false;
                }
            };
            Button btnStartTraining = v.FindViewById<Button>(Resource.Id.btn_startTraining);

            btnStartTraining.Click += (s, e) =>
            {
                string trainingName = string.Format(BaseContext.Resources.GetString(Resource.String.asessionselect_training_config_dialog_default_title), string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", DateTime.Now));

                if (eventName.Text.Trim() != string.Empty)
                {
                    trainingName = eventName.Text;
                }

                bool automaticallyLinkToCenter = publishLiveResults.Checked;
                bool publishResults = publishLiveResults.Checked;
                bool showInPublicLists = sw_showInPublicLists.Checked;

                dlgAlert.Dismiss();

                if (automaticallyLinkToCenter && !SportidentCenter.CurrentUser.SignedIn)
                {
                    ShowLoginDialog(BaseContext.Resources.GetString(Resource.String.asessionselect_training_config_login_message), () => { OpenNewTraining(trainingName, automaticallyLinkToCenter, publishResults, showInPublicLists); }, null);

                    return;
                }

                OpenNewTraining(trainingName, automaticallyLinkToCenter, publishResults, showInPublicLists); 
            };

            dlgAlert.SetCancelable(true);
            dlgAlert.SetView(v);

            dlgAlert.Show();
        }

        private void ShowImportCenterEventsDialogOrLogin()
        {
            if (!SportidentCenter.CurrentUser.SignedIn)
            {
                ShowLoginDialog(null, () => { ShowImportCenterEventsDialog(); }, null);
            }
            else
            {
                ShowImportCenterEventsDialog(); 
            }
        }

        private void ShowImportCenterEventsDialog()
        {
            var events = SportidentCenter.Event.GetEventsNotLinkedWithApp(0, 100, true);
            if (events == null)
            {
                ShowTryAgainDialog(Resources.GetString(Resource.String.asessionselect_import_dialog_dialog_loading_error), () => { ShowImportCenterEventsDialog(); });
                return;
            }
            if (events.Length == 0)
            {
                ShowOkDialog(Resources.GetString(Resource.String.asessionselect_import_dialog_dialog_no_events), null, true);
                return;
            }
            
            ShowImportCenterEventsDialog(events);
        }

        private void ShowImportCenterEventsDialog(EventGetResponseInfo[] events)
        {
            ArrayAdapter<string> selectEventAdapter = new ArrayAdapter<string>(this, Resource.Layout.Adapter_Option_Single_TextView);
            foreach (var evt in events)
            {
                selectEventAdapter.Add(evt.name);
            }
            var builder = new AlertDialog.Builder(this);
            builder.SetTitle(Resources.GetString(Resource.String.asessionselect_import_dialog_title));
            builder.SetCancelable(true);
            builder.SetNegativeButton(Resources.GetString(Resource.String.abuttoncancel_text), delegate { });
            builder.SetAdapter(selectEventAdapter, (sender, e) => 
            {
                ImportAndOpenEvent(events[e.Which].id);
            });

            if (!IsFinishing)
            {
                builder.Show();
            }
        }

        private void OpenNewSession()
        {
            try
            {
                InitializeDatabases();

                EventRecord eventRecord = new EventRecord()
                {
                    Name = string.Format(Resources.GetString(Resource.String.asessionselect_new_mr_session), string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", DateTime.Now)),
                    Type = EventRecord.EventRecordType.MobileReader,
                };

                EventDatabase.InsertEventRecord(eventRecord);

                OpenMobileReaderSession(eventRecord.Id);
            }
            catch (Exception ex)
            {
                Logger.Error(TAG, "OpenNewSession", ex);
                ShowErrorDialog(Resources.GetString(Resource.String.main_new_session_failure) + "\n\n" + string.Format(Resources.GetString(Resource.String.adbexceptionmsg), ex.Message));
                CloseLoadingDialog();
            }
        }

        private void OpenMobileReaderSession(System.Guid eventId)
        {
            Thread openEventThread = new Thread(() =>
            {
                try
                {
                    EventManager.LoadEvent(BaseContext, eventId);
                }
                catch (System.Exception ex)
                {
                    RunOnUiThread(() =>
                    {
                        ShowErrorDialog(Resources.GetString(Resource.String.abase_cannotreadeventdata) + "\n\n" + string.Format(Resources.GetString(Resource.String.adbexceptionmsg), ex.Message));
                        CloseLoadingDialog();
                    });

                    return;
                }

                Intent intent = new Intent();
                intent.SetClass(BaseContext, typeof(MiniReader.Activities.MobileReader.AMobileReader));
                intent.SetFlags(ActivityFlags.SingleTop);
                StartActivity(intent);
            });
            
            openEventThread.Start();
        }

        private void OpenNewEvent(EventRecord eventRecord, bool automaticallyLinkToCenter = false, bool autoStartEventSetup = false)
        {
            try
            {
                InitializeDatabases();

                EventDatabase.InsertEventRecord(eventRecord);

                OpenEvent(eventRecord.Id, automaticallyLinkToCenter, autoStartEventSetup);
            }
            catch (Exception ex)
            {
                Logger.Error(TAG, "OpenNewEvent", ex);
                ShowErrorDialog(Resources.GetString(Resource.String.main_new_session_failure) + "\n\n" + string.Format(Resources.GetString(Resource.String.adbexceptionmsg), ex.Message));
                CloseLoadingDialog();
            }
        }

        private void TryToLinkToCenter()
        {
            try
            {
                EventGetResponseInfo event_ = SportidentCenter.Event.CreateEventAndLinkWithApp(EventManager.EventRecord);

                if (event_ != null)
                {
                    EventManager.UpdateEventRecordWithDataFromCenter(EventManager.EventRecord, event_);
                    EventManager.EventRecord.ResultsUploadState = EventRecord.UploadState.UpToDate;
                    EventDatabase.UpdateEventRecord(EventManager.EventRecord, EventDatabase.EventRecordUpdateType.FullRecord);

                    ShowToast(string.Format(Resources.GetString(Resource.String.main_upload_event_data_success), EventManager.EventRecord.EventSettings.CenterEventId));
                }
                else
                {
                    // Remove publish results flag
                    EventManager.EventRecord.EventSettings.PublishResults = false;

                    ShowToast(Resources.GetString(Resource.String.main_upload_event_data_failure));
                }
            }
            catch (Exception)
            {
                ShowToast(Resources.GetString(Resource.String.main_upload_event_data_failure));
            }
        }

        private void ImportAndOpenEvent(int centerEventId)
        {
            // Download event
            EventGetResponseInfo event_ = SportidentCenter.Event.GetEvent(centerEventId);
            if (event_ == null)
            {
                ShowTryAgainDialog(Resources.GetString(Resource.String.main_import_dialog_failure_alert), () => { ImportAndOpenEvent(centerEventId); });

                return;
            }

            if (event_.linkedWithApp != null)
            {
                ShowToast(Resources.GetString(Resource.String.main_import_dialog_failure_alert));

                return;
            }

            EventRecord er = new EventRecord()
            {
                Type = EventRecord.EventRecordType.Orienteering
            };
            EventManager.UpdateEventRecordWithDataFromCenter(er, event_);
            er.EventSettings.AutoGenerateCourses = false;
            er.EventSettings.AutoAssignClasses = false;
            er.EventSettings.AllowCardReuse = false;
            er.EventSettings.UseStagingEnvironment = AppManager.Settings.UseStagingEnvironment;

            EventGetResponseInfo eventResponse = SportidentCenter.Event.UpdateEvent(er, true);
            if (eventResponse == null)
            {
                ShowTryAgainDialog(Resources.GetString(Resource.String.main_import_dialog_failure_alert), () => { ImportAndOpenEvent(centerEventId); });

                return;
            }

            InitializeDatabases();

            EventDatabase.InsertEventRecord(er);

            ShowLoadingDialog(EventRecord.EventRecordType.Orienteering);

            OpenEvent(er.Id, false, true);
        }

        private void OpenNewTraining(string trainingName, bool automaticallyLinkToCenter, bool publishResults, bool showInPublicLists)
        {
            EventRecord eventRecord = new EventRecord()
            {
                Name = trainingName,
                Type = EventRecord.EventRecordType.Orienteering,
            };
            eventRecord.EventSettings.AutoGenerateCourses = true;
            eventRecord.EventSettings.AutoAssignClasses = true;
            eventRecord.EventSettings.AllowCardReuse = true;
            eventRecord.EventSettings.PublishResults = publishResults;
            eventRecord.EventSettings.IsPublic = showInPublicLists;

            OpenNewEvent(eventRecord, automaticallyLinkToCenter, false);
        }

        private void OpenNewCompetition()
        {
            EventRecord eventRecord = new EventRecord()
            {
                Name = string.Format(Resources.GetString(Resource.String.asessionselect_event_default_title), string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", DateTime.Now)),
                Type = EventRecord.EventRecordType.Orienteering,
            };
            eventRecord.EventSettings.AutoGenerateCourses = false;
            eventRecord.EventSettings.AutoAssignClasses = false;
            eventRecord.EventSettings.AllowCardReuse = false;

            OpenNewEvent(eventRecord, false, true);
        }

        private void OpenEvent(System.Guid eventId, bool automaticallyLinkToCenter = false, bool autoStartEventSetup = false)
        {
            // Loading the event from the database might take while, especially if there are many entries or card data records.
            // Therefore, we run this in a seperate thread.
            Thread openEventThread = new Thread(() =>
            {
                try
                {
                    EventManager.LoadEvent(BaseContext, eventId);
                }
                catch (System.Exception ex)
                {
                    RunOnUiThread(() =>
                    {
                        ShowErrorDialog(Resources.GetString(Resource.String.abase_cannotreadeventdata) + "\n\n" + string.Format(Resources.GetString(Resource.String.adbexceptionmsg), ex.Message));
                        CloseLoadingDialog();
                    });

                    return;
                }

                if (EventManager.EventRecord.EventSettings.IsLinkedWithCenter
                    &&
                    SportidentCenter.CurrentUser.HasValidData
                    &&
                    EventManager.EventRecord.EventSettings.OwnerId != SportidentCenter.CurrentUser.UserId)
                {
                    RunOnUiThread(() =>
                    {
                        ShowToast(string.Format(Resources.GetString(Resource.String.asessionselect_event_not_owned_notification_message), EventManager.EventRecord.EventSettings.OwnerLoginName, SportidentCenter.CurrentUser.LoginName));
                        CloseLoadingDialog();
                    });
                }

                if (automaticallyLinkToCenter)
                {
                    Thread linkEventWithCenterThread = new Thread(() => { TryToLinkToCenter(); });

                    linkEventWithCenterThread.Start();
                }

                Intent intent = new Intent();
                intent.SetClass(BaseContext, typeof(AEventDisplay));
                intent.PutExtra("StartWithEventSetup", autoStartEventSetup);
                intent.SetFlags(ActivityFlags.SingleTop);
                StartActivity(intent);
            });

            openEventThread.Start();
        }

        private void ShowDeleteDialog(ListSessionAdapter.SessionEventEntries item)
        {
            Android.Views.ContextThemeWrapper cw = new ContextThemeWrapper(this, Resource.Style.MiniReaderThemeDialog);
            var alert = new Android.Support.V7.App.AlertDialog.Builder(cw);
            alert.SetMessage(string.Format(Resources.GetString(Resource.String.asessionselect_delete_session_event_body), item.Title))
              .SetCancelable(true)
              .SetPositiveButton(Resources.GetString(Resource.String.abuttondelete_text), delegate (object s, DialogClickEventArgs ev) { DeleteEvent(item.EventId); })
              .SetNegativeButton(Resources.GetString(Resource.String.abuttoncancel_text), delegate (object s, DialogClickEventArgs ev) { return; });
            AlertDialog dialog = alert.Create();
            if (item.Type == EventRecord.EventRecordType.MobileReader)
            {
                dialog.SetTitle(string.Format(Resources.GetString(Resource.String.asessionselect_delete_session_body)));
            }
            else
            {
                dialog.SetTitle(string.Format(Resources.GetString(Resource.String.asessionselect_delete_event_body)));
            }

            if (!IsFinishing)
            {
                dialog.Show();
            }
        }

        private void DeleteEvent(Guid id)
        {
            EventDatabase.DeleteEventRecord(id);
            LoadSessionsFromDatabase();
        }
    }
}
