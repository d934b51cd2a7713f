/*
 * Runs one card-reading session for the current event: it shows three tabbed fragments, drives a
 * progress button through ProgressButtonExchange and an upload-status icon through
 * CenterIconExchange, and keeps an upload warning banner. Once the background service is bound, it
 * subscribes to the service's communication and upload events. It then waits for a connected
 * device and a valid configuration, and switches the device to autosend reception or card readout,
 * wiring the saving and upload delegates. Upload health is judged from three values: the cached
 * queue count, the time of the last success or empty queue, and the database count of records not
 * yet uploaded. A one-shot 10-second timer re-checks these values, shows the banner, plays a sound
 * and flashes it. A double back press ends the session and clears KeepServiceAlive; unbinding then
 * returns the device to no mode unless background readout keeps it running.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V4.Content;
using Android.Support.V4.View;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using MiniReader.Adapters;
using MiniReader.Application;
using MiniReader.Application.Event;
using MiniReader.Entities.Event;
using MiniReader.Helpers;
using MiniReader.Services;
using MiniReader.Services.Background;
using SPORTident;
using SPORTident.Communication;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Activity = Android.App.Activity;
using Timer = System.Timers.Timer;
using Toolbar = Android.Support.V7.Widget.Toolbar;

namespace MiniReader.Activities.MobileReader
{
    /// <summary>
    /// SingleTask keeps at most one instance of this activity in its task, so a later launch reuses
    /// the running session instead of starting a second one; orientation is locked.
    /// </summary>
    [Activity(Label = "Mobile Reader", ScreenOrientation = ScreenOrientation.Locked, LaunchMode = LaunchMode.SingleTask)]
    public class AMobileReader : ActivityBaseClassWithService
    {
        private const string
            TAG = "AMobileReader";

        /// <summary>
        /// Taken from the bound background service in AfterBoundToBackgroundService and null until
        /// then; UpdateCenterIconExchange, UpdateQueueCount, TerminateSession and
        /// TryToUploadAllCardData all check for null before using it.
        /// </summary>
        public UploadInBackgroundExtension
            UploadInBackgroundExtension;

        /// <summary>
        /// Raised with null sender and null args right after UploadInBackgroundExtension is
        /// assigned, so listeners can read the field once this fires.
        /// </summary>
        public event EventHandler<EventArgs>
            UploadExtensionAvailable;

        /// <summary>
        /// Set to true in every OnStart and to false only by the confirmed double back press;
        /// ChangeCommunicationOperatingModeToNone combines it with EnableReadoutInBackground to
        /// decide whether the device mode survives unbinding.
        /// </summary>
        public bool
            KeepServiceAlive
        {
            get; private set;
        }

        /// <summary>
        /// Second back press must come within 2000 ms of the first to end the session.
        /// </summary>
        private readonly TimeSpan
            EXIT_SESSION_TAP_INTERVAL = new TimeSpan(0, 0, 0, 0, 2000);

        /// <summary>
        /// MinValue makes the first back press after OnStart always a first tap, because MinValue
        /// plus two seconds is never later than now.
        /// </summary>
        private DateTime
            _lastClickExitSession = DateTime.MinValue;

        private ViewPager
            _viewPager;

        private Toast
            _clickExitSessionToast;

        /// <summary>
        /// Set just before the proposal dialog opens and never cleared here, so the proposal
        /// appears at most once for each activity instance.
        /// </summary>
        private bool
            _askedForDeviceOperatingModeChange;

        /// <summary>
        /// Time of the last upload success, or of the last moment the queue was seen empty;
        /// UploadIsFailingOrNotAllCardsQueued measures the 15-second grace period from this value.
        /// </summary>
        private DateTime
            _uploadStateOkDateTime = DateTime.Now;

        /// <summary>
        /// Interval of the one-shot check timer; RefreshUploadFailingWarning re-arms it after each
        /// run.
        /// </summary>
        private readonly int
            FAILED_UPLOAD_CHECK_INTERVAL_MS = 10000;

        /// <summary>
        /// A non-empty queue counts as failing only when this long has passed since
        /// _uploadStateOkDateTime.
        /// </summary>
        private readonly TimeSpan
            GRACE_TIME_BEFORE_UPLOAD_FAILED_WARNING = new TimeSpan(0, 0, 15);

        private LinearLayout
            _ll_warning;

        private TextView
            _tv_warningHeading;

        private TextView
            _tv_warningMessage;

        private TextView
            _tv_warningMessagePart2;

        private Timer
            _uploadWarningTimer;

        private Timer
            _uploadWarningFlashTimer;

        /// <summary>
        /// Number of flash toggles done in the current burst; ToggleUploadFailingWarningColor
        /// resets it to 0 when the burst ends.
        /// </summary>
        private int
            _uploadWarningFlashCounter;

        /// <summary>
        /// Cached copy of the upload queue count, updated only by UpdateQueueCount on
        /// QueueCountChanged; it stays 0 until the first such event arrives.
        /// </summary>
        private int
            _queuedItemsCount;

        /// <summary>
        /// Set by TerminateSession and cleared in OnStart; while set, StartUploadWarningTimer
        /// refuses to start and OnDestroy skips a second termination.
        /// </summary>
        private bool
            _sessionTerminated;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // With OnStartOnStop, AfterBoundToBackgroundService runs after the service binding is
            // made and BeforeUnboundFromService runs before it is released.
            SetupLifecycleActions(SubscribeType.OnStartOnStop, AfterBoundToBackgroundService, BeforeUnboundFromService);
            base.OnCreate(savedInstanceState);
            Logger.Debug(TAG, "OnCreate", "Begin");

            // Part 1 must run before Part 3 because it sets the content view, and Part 3 looks up
            // the banner views in it.
            OnCreatePart1();
            OnCreatePart2();
            OnCreatePart3();
            OnCreatePart4();
        }

        private void OnCreatePart1()
        {
            // The content view has to be set first: every FindViewById here and in OnCreatePart3
            // searches this layout.
            SetContentView(Resource.Layout.layout_amobilereader);

            Toolbar toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetDisplayShowHomeEnabled(true);

            SetActivityTitle(EventManager.EventRecord.Name);

            _viewPager = FindViewById<ViewPager>(Resource.Id.viewpager);
            // The tab layout takes its tab titles from the fragment titles that SetupViewPager
            // hands to the adapter.
            SetupViewPager(_viewPager);

            TabLayout
                tabLayout = FindViewById<TabLayout>(Resource.Id.tabs);
            tabLayout.SetupWithViewPager(_viewPager);
        }

        private void OnCreatePart2()
        {
            // Start state before binding: grey "not connected" with no progress.
            // UploadInBackgroundExtension is still null here, so a linked event first shows
            // UploadFailed and an unlinked one NotLinkedWithEvent, until binding recomputes the
            // icon.
            SetProgressButtonText(Resource.String.not_connected);
            SetProgressButtonProgress(0);
            SetProgressButtonColor(false);
            UpdateCenterIconExchange();
        }

        private void OnCreatePart3()
        {
            _ll_warning = FindViewById<LinearLayout>(Resource.Id.ll_warning);
            _tv_warningHeading = FindViewById<TextView>(Resource.Id.tv_warningHeading);
            _tv_warningMessage = FindViewById<TextView>(Resource.Id.tv_warningMessage);
            _tv_warningMessagePart2 = FindViewById<TextView>(Resource.Id.tv_warningMessagePart2);
            // A tap on the banner can offer to upload all cards; see _ll_warning_Click.
            _ll_warning.Click += _ll_warning_Click;
        }

        private void OnCreatePart4()
        {
            // Removing before adding leaves exactly one subscription even if this runs again;
            // removing a handler that is not attached does nothing.
            EventDatabase.DatabaseCardDataRecordChanged -= EventDatabase_DatabaseCardDataRecordChanged;
            EventDatabase.DatabaseCardDataRecordChanged += EventDatabase_DatabaseCardDataRecordChanged;
        }

        protected override void OnStart()
        {
            base.OnStart();

            // Reset on every start, so a session resumed after being stopped keeps the device mode
            // on unbinding again.
            KeepServiceAlive = true;
            _lastClickExitSession = DateTime.MinValue;

            // The timers are created only when one of the two warning settings is on at start.
            // They are created once and then reused. If both settings are off, the timers stay
            // null and every later Start and Stop call through ?. does nothing.
            if (AppManager.Settings.ShowWarningIfUploadIsFailing
                || AppManager.Settings.PlaySoundIfUploadIsFailing)
            {
                if (_uploadWarningTimer == null)
                {
                    _uploadWarningTimer = new Timer();
                    _uploadWarningTimer.Elapsed += _uploadWarningTimer_Elapsed;
                    _uploadWarningTimer.Interval = FAILED_UPLOAD_CHECK_INTERVAL_MS;
                    // AutoReset false makes each Start fire once; the elapsed handler calls
                    // RefreshUploadFailingWarning, which starts the timer again, so checks repeat
                    // every 10 seconds while StartUploadWarningTimer allows them.
                    _uploadWarningTimer.AutoReset = false;

                    _uploadWarningFlashTimer = new Timer();
                    _uploadWarningFlashTimer.Elapsed += _uploadWarningFlashTimer_Elapsed;
                    _uploadWarningFlashTimer.Interval = 150;
                    // Repeats every 150 ms until ToggleUploadFailingWarningColor stops it at the
                    // end of a burst.
                    _uploadWarningFlashTimer.AutoReset = true;
                }
            }

            _sessionTerminated = false;
        }

        protected override void OnResume()
        {
            base.OnResume();
            // The banner and check timer are refreshed first; then the button is updated from the
            // device state, with false so that no configuration proposal is made on resume.
            RefreshUploadFailingWarning();
            UpdateDeviceStateAndChangeDeviceOperatingModeIfNecessary(false);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // The setup-state handler is removed only while bound, because the service's
            // CommunicationExtension is reachable only through the binding.
            if (CheckIfBound())
            {
                _backgroundServiceHelper.BackgroundService.CommunicationExtension.SetupStateChanged -= CommunicationExtension_SetupStateChanged;
            }

            EventDatabase.DatabaseCardDataRecordChanged -= EventDatabase_DatabaseCardDataRecordChanged;

            // Ends the session when the activity is destroyed without the double back press; after
            // a confirmed double press, _sessionTerminated is already true and nothing is
            // repeated.
            if (!_sessionTerminated)
            {
                TerminateSession();
            }
        }

        public override void OnBackPressed()
        {
            // Example: a press at 0 s stores the time; a press at 1.5 s satisfies 0 + 2 s > 1.5 s
            // and ends the session; a press at 2.5 s fails the check and is treated as a new first
            // press with a fresh toast.
            if (_lastClickExitSession + EXIT_SESSION_TAP_INTERVAL > DateTime.Now)
            {
                // KeepServiceAlive is cleared before the activity leaves, so the unbinding that
                // follows sets the device mode to none even when background readout is enabled.
                KeepServiceAlive = false;
                TerminateSession();
                base.OnBackPressed();
                // Hides the hint toast left over from the first press.
                _clickExitSessionToast?.Cancel();
            }
            else
            {
                _lastClickExitSession = DateTime.Now;

                // The hint toast is created and shown on the UI thread.
                RunOnUiThread(delegate
                    {
                        _clickExitSessionToast = Toast.MakeText(this, Resources.GetString(Resource.String.qm_click_again_to_exit_session), ToastLength.Short);
                        _clickExitSessionToast.Show();
                    });
            }
        }

        private void AfterBoundToBackgroundService()
        {
            // Removing before adding keeps a single setup-state subscription across repeated
            // bindings.
            if (CheckIfBound())
            {
                _backgroundServiceHelper.BackgroundService.CommunicationExtension.SetupStateChanged -= CommunicationExtension_SetupStateChanged;
                _backgroundServiceHelper.BackgroundService.CommunicationExtension.SetupStateChanged += CommunicationExtension_SetupStateChanged;
            }

            UploadInBackgroundExtension = _backgroundServiceHelper.BackgroundService.UploadInBackgroundExtension;
            // Raised only after the field is set, so a listener reading
            // UploadInBackgroundExtension sees the bound instance.
            UploadExtensionAvailable?.Invoke(null, null);

            UploadInBackgroundExtension.QueueCountChanged -= UploadInBackgroundExtension_QueueCountChanged;
            UploadInBackgroundExtension.QueueCountChanged += UploadInBackgroundExtension_QueueCountChanged;

            UploadInBackgroundExtension.UploadSucceeded -= UploadInBackgroundExtension_UploadSucceeded;
            UploadInBackgroundExtension.UploadSucceeded += UploadInBackgroundExtension_UploadSucceeded;

            // Recomputed now that UploadInBackgroundExtension is no longer null, which replaces
            // the UploadFailed state set in OnCreate for linked events.
            UpdateCenterIconExchange();

            // Queued until a device is connected; passing true is the only path that may open the
            // one-time configuration proposal.
            AfterBoundWaitForConnectedAndExecuteInQueue(delegate
                {
                    UpdateDeviceStateAndChangeDeviceOperatingModeIfNecessary(true);
                });

            SetAcceptableMode(CommunicationExtension.CommunicationMode.None);

            // The switch to autosend or readout is queued until the service reports a valid
            // configuration.
            AfterBoundWaitForValidConfigurationEstablishedAndExecuteInQueue(delegate
                {
                    ChangeCommunicationOperatingModeToReadout();
                });
        }

        /// <summary>
        /// The argument is not used; UpdateQueueCount reads QueueCount itself, and it runs before
        /// the banner refresh so the warning uses the new count.
        /// </summary>
        private void UploadInBackgroundExtension_QueueCountChanged(object sender, int e)
        {
            UpdateCenterIconExchange();
            UpdateQueueCount();
            RefreshUploadFailingWarning();
        }

        /// <summary>
        /// A successful upload restarts the 15-second grace period that
        /// UploadIsFailingOrNotAllCardsQueued measures.
        /// </summary>
        private void UploadInBackgroundExtension_UploadSucceeded(object sender, System.Guid e)
        {
            _uploadStateOkDateTime = DateTime.Now;
        }

        /// <summary>
        /// Maps state to the icon. Not linked gives NotLinkedWithEvent, and no extension gives
        /// UploadFailed. With no not-uploaded records, the icon is NotAllUploaded if the event has
        /// no records at all and AllUploaded otherwise. With some not-uploaded records, it is
        /// NotAllUploaded when the queue is empty and UploadInProgress when it is not. Example: 5
        /// records, 2 not uploaded, queue 2 gives UploadInProgress; queue 0 gives NotAllUploaded.
        /// </summary>
        private void UpdateCenterIconExchange()
        {
            if (!EventManager.EventRecord.EventSettings.IsLinkedWithCenter)
            {
                CenterIconExchange.UploadStatus = CenterIconExchange.UploadStatusType.NotLinkedWithEvent;
                return;
            }

            if (UploadInBackgroundExtension == null)
            {
                Logger.Warn(TAG, "UploadInBackgroundExtension_QueueCountChanged", "uploadInBackgroundExtension is null");
                CenterIconExchange.UploadStatus = CenterIconExchange.UploadStatusType.UploadFailed;
                return;
            }

            // The count with false is the same one GetNumberOfNotUploadedCardsInThisEvent returns;
            // the second call without the flag counts every record of the event.
            if (EventDatabase.GetCardDataRecordsCount(EventManager.EventId, false) == 0)
            {
                if (EventDatabase.GetCardDataRecordsCount(EventManager.EventId) == 0)
                {
                    CenterIconExchange.UploadStatus = CenterIconExchange.UploadStatusType.NotAllUploaded;
                }
                else
                {
                    CenterIconExchange.UploadStatus = CenterIconExchange.UploadStatusType.AllUploaded;
                }
            }
            else
            {
                if (UploadInBackgroundExtension.QueueCount == 0)
                {
                    CenterIconExchange.UploadStatus = CenterIconExchange.UploadStatusType.NotAllUploaded;
                }
                else
                {
                    CenterIconExchange.UploadStatus = CenterIconExchange.UploadStatusType.UploadInProgress;
                }
            }
        }

        /// <summary>
        /// Only the queued call after binding passes true; OnResume and setup-state changes pass
        /// false. States other than Connected, Connecting and Disconnected leave the button
        /// unchanged.
        /// </summary>
        private void UpdateDeviceStateAndChangeDeviceOperatingModeIfNecessary(bool changeDeviceOperatingMode)
        {
            if (!CheckIfBound())
            {
                return;
            }

            CommunicationExtension
                communicationExtension = _backgroundServiceHelper.BackgroundService.CommunicationExtension;

            switch (communicationExtension.GetSetupState())
            {
                case CommunicationExtension.DeviceSetupState.Connected:
                    // A valid configuration for either autosend or readout counts as a running
                    // link, so the button turns green with no progress.
                    if (communicationExtension.GetHasValidConfigurationForMode(CommunicationExtension.CommunicationMode.ReceiveAutosend)
                        || communicationExtension.GetHasValidConfigurationForMode(CommunicationExtension.CommunicationMode.ReadCards))
                    {
                        SetProgressButtonText(Resource.String.link_running);
                        SetProgressButtonColor(true);
                        SetProgressButtonProgress(0);
                    }
                    else
                    {
                        SetProgressButtonText(Resource.String.operation_mode_off);
                        SetProgressButtonColor(false);

                        if (changeDeviceOperatingMode
                            && !_askedForDeviceOperatingModeChange)
                        {
                            // Set before the dialog is shown, so later connected callbacks do not
                            // open it again.
                            _askedForDeviceOperatingModeChange = true;
                            ShowProposeDeviceConfigurationChangeDialog();
                        }
                    }
                    break;

                case CommunicationExtension.DeviceSetupState.Connecting:
                    SetProgressButtonText(Resource.String.connecting);
                    SetProgressButtonColor(false);
                    break;

                case CommunicationExtension.DeviceSetupState.Disconnected:
                    SetProgressButtonText(Resource.String.not_connected);
                    SetProgressButtonColor(false);
                    break;
            }
        }

        /// <summary>
        /// Autosend takes priority when both configurations are valid. In autosend, device data
        /// goes to SavingCardDataExtension.ProcessAutosendCardPunchData. In readout, it goes to
        /// ProcessCard. In both cases saved records are passed on to the upload extension's
        /// AddAndUpload through UploadCardDataRecord.
        /// </summary>
        private void ChangeCommunicationOperatingModeToReadout()
        {
            if (!CheckIfBound())
            {
                return;
            }

            // A connected device that is not awake is shown as not connected, and no mode is set.
            if (!CheckIfDeviceIsAwakeNowIfConnected())
            {
                SetProgressButtonText(Resource.String.not_connected);
                SetProgressButtonColor(false);
                return;
            }

            if (_backgroundServiceHelper.BackgroundService.CommunicationExtension.GetHasValidConfigurationForMode(CommunicationExtension.CommunicationMode.ReceiveAutosend))
            {
                // Each subscription removes the handler first, so repeated switches never attach
                // it twice.
                _backgroundServiceHelper.BackgroundService.CommunicationExtension.AutosendPunchReceived -= CommunicationExtension_PunchReceived;
                _backgroundServiceHelper.BackgroundService.CommunicationExtension.AutosendPunchReceived += CommunicationExtension_PunchReceived;

                _backgroundServiceHelper.BackgroundService.SavingCardDataExtension.UploadCardDataRecord = _backgroundServiceHelper.BackgroundService.UploadInBackgroundExtension.AddAndUpload;
                _backgroundServiceHelper.BackgroundService.CommunicationExtension.ProcessAutosendCardPunchData = _backgroundServiceHelper.BackgroundService.SavingCardDataExtension.ProcessAutosendCardPunchData;

                // The mode is started only after both delegates are set, so the first incoming
                // punches already have a saving and upload path.
                _backgroundServiceHelper.BackgroundService.CommunicationExtension.SetModeStartReceiveAutosend();

                SetProgressButtonText(Resource.String.link_running);
                SetProgressButtonColor(true);
                SetProgressButtonProgress(0);
            }
            else if (_backgroundServiceHelper.BackgroundService.CommunicationExtension.GetHasValidConfigurationForMode(CommunicationExtension.CommunicationMode.ReadCards))
            {
                // These card events only update this activity's progress button;
                // ChangeCommunicationOperatingModeToNone detaches all of them except the progress
                // handler.
                _backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardIn -= CommunicationExtension_SiCardIn;
                _backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardIn += CommunicationExtension_SiCardIn;

                _backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardReadFailed -= CommunicationExtension_SiCardReadFailed;
                _backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardReadFailed += CommunicationExtension_SiCardReadFailed;

                _backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardOut -= CommunicationExtension_SiCardOut;
                _backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardOut += CommunicationExtension_SiCardOut;

                _backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardReadCompleteGetCard -= CommunicationExtension_SiCardReadCompleteGetCard;
                _backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardReadCompleteGetCard += CommunicationExtension_SiCardReadCompleteGetCard;

                _backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardReadProgressChange -= CommunicationExtension_SiCardReadProgressChange;
                _backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardReadProgressChange += CommunicationExtension_SiCardReadProgressChange;

                _backgroundServiceHelper.BackgroundService.SavingCardDataExtension.UploadCardDataRecord = _backgroundServiceHelper.BackgroundService.UploadInBackgroundExtension.AddAndUpload;
                _backgroundServiceHelper.BackgroundService.CommunicationExtension.ProcessSportidentCardData = _backgroundServiceHelper.BackgroundService.SavingCardDataExtension.ProcessCard;

                // The button turns green only when SetModeReadout reports success; otherwise it
                // keeps its previous text.
                if (_backgroundServiceHelper.BackgroundService.CommunicationExtension.SetModeReadout())
                {
                    SetProgressButtonText(Resource.String.link_running);
                    SetProgressButtonColor(true);
                    SetProgressButtonProgress(0);
                }
            }
            else
            {
                // Neither mode has a valid configuration: the button shows the mode off with no
                // progress, and a toast explains why.
                SetProgressButtonText(Resource.String.operation_mode_off);
                SetProgressButtonColor(false);
                SetProgressButtonProgress(0);
                ShowToast(GetString(Resource.String.is_not_valid_configuration_for_mode));
            }
        }

        /// <summary>
        /// Setup-state changes refresh the button but never open the proposal dialog.
        /// </summary>
        private void CommunicationExtension_SetupStateChanged(object sender, CommunicationExtension.SetupStateChangedEventArgs e)
        {
            UpdateDeviceStateAndChangeDeviceOperatingModeIfNecessary(false);
        }

        private void CommunicationExtension_SiCardOut(object sender, SiCardEventArgs e)
        {
            SetProgressButtonProgress(0);
            SetProgressButtonText(Resource.String.link_running);
        }

        private void CommunicationExtension_SiCardReadFailed(object sender, InstructionEventArgs e)
        {
            SetProgressButtonProgress(0);
            SetProgressButtonText(Resource.String.read_failed);
        }

        private void CommunicationExtension_SiCardIn(object sender, SiCardEventArgs e)
        {
            // A small starting value shows the read has begun, and the card number replaces the
            // text until progress events arrive.
            SetProgressButtonProgress(4);
            SetProgressButtonText(e.Card.Siid);
        }

        private void CommunicationExtension_PunchReceived(object sender, SportidentDataEventArgs e)
        {
        }

        private void CommunicationExtension_SiCardReadCompleteGetCard(object sender, SportidentCard e)
        {
            // The read is complete: the bar is full and the text shows the card-read heading. For
            // linked events the icon moves to NotAllUploaded; later queue changes recompute it
            // through UpdateCenterIconExchange.
            SetProgressButtonProgress(100);
            SetProgressButtonText(Resource.String.heading_card_read);

            if (EventManager.EventRecord.EventSettings.IsLinkedWithCenter)
            {
                CenterIconExchange.UploadStatus = CenterIconExchange.UploadStatusType.NotAllUploaded;
            }
        }

        private void CommunicationExtension_SiCardReadProgressChange(object sender, ProgressChangedEventArgs e)
        {
            // The reported percentage is passed straight through as the button progress.
            SetProgressButtonProgress(e.ProgressPercentage);
        }

        private void BeforeUnboundFromService()
        {
            ChangeCommunicationOperatingModeToNone();
        }

        /// <summary>
        /// Does nothing when unbound or when no configuration is valid. In autosend or readout
        /// mode, the device goes to no mode and the data callback is cleared only if background
        /// readout is off or KeepServiceAlive is false. Example: with background readout on and the
        /// activity merely stopped, the device keeps feeding the service; after a double back press
        /// the mode is reset.
        /// </summary>
        private void ChangeCommunicationOperatingModeToNone()
        {
            if (!CheckIfBound())
            {
                return;
            }

            if (!_backgroundServiceHelper.BackgroundService.CommunicationExtension.GetHasOneValidConfiguration())
            {
                return;
            }

            if (_backgroundServiceHelper.BackgroundService.CommunicationExtension.CommMode == CommunicationExtension.CommunicationMode.ReceiveAutosend)
            {
                if (!AppManager.Settings.EnableReadoutInBackground || !KeepServiceAlive)
                {
                    _backgroundServiceHelper.BackgroundService.CommunicationExtension.SetModeNoneDependingOnCurrentMode();
                    _backgroundServiceHelper.BackgroundService.CommunicationExtension.ProcessAutosendCardPunchData = null;
                    SetProgressButtonText(Resource.String.link_not_running);
                }
            }

            if (_backgroundServiceHelper.BackgroundService.CommunicationExtension.CommMode == CommunicationExtension.CommunicationMode.ReadCards)
            {
                // These handlers only update this activity's button, so they are removed even when
                // the mode itself stays active.
                _backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardIn -= CommunicationExtension_SiCardIn;
                _backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardReadFailed -= CommunicationExtension_SiCardReadFailed;
                _backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardOut -= CommunicationExtension_SiCardOut;
                _backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardReadCompleteGetCard -= CommunicationExtension_SiCardReadCompleteGetCard;

                if (!AppManager.Settings.EnableReadoutInBackground || !KeepServiceAlive)
                {
                    _backgroundServiceHelper.BackgroundService.CommunicationExtension.SetModeNoneDependingOnCurrentMode();
                    _backgroundServiceHelper.BackgroundService.CommunicationExtension.ProcessSportidentCardData = null;
                    SetProgressButtonText(Resource.String.link_not_running);
                }
            }
        }

        /// <summary>
        /// The event record's card count is reloaded from the database, the session is marked ended
        /// and both timers stop. When an extension was bound, pending uploads are cancelled and
        /// queue-count events no longer reach this activity.
        /// </summary>
        private void TerminateSession()
        {
            EventDatabase.UpdateNumberOfCardDataRecordsFromDatabase(EventManager.EventRecord);
            _sessionTerminated = true;
            StopUploadWarningTimer();
            StopUploadWarningFlashTimer();

            if (UploadInBackgroundExtension == null)
            {
                return;
            }

            UploadInBackgroundExtension.CancelUpload();
            UploadInBackgroundExtension.QueueCountChanged -= UploadInBackgroundExtension_QueueCountChanged;
        }

        /// <summary>
        /// Opens the same configuration dialog that the proposal leads to, so it is subject to the
        /// same single-device and connected checks.
        /// </summary>
        internal void OnProgressButtonClick()
        {
            ShowChangeDeviceConfigurationDialog();
        }

        private void ShowProposeDeviceConfigurationChangeDialog()
        {
            // Confirming the proposal opens ShowChangeDeviceConfigurationDialog, which decides the
            // target mode from the device's current operating mode.
            ShowProposeDeviceConfigurationChangeDialogForBothModes(delegate { ShowChangeDeviceConfigurationDialog(); });
        }

        /// <summary>
        /// Acts only when connected with exactly one device; zero or several devices do nothing. A
        /// device in Readout without a valid readout configuration is offered a change to readout.
        /// A device in any other operating mode without a valid autosend configuration is offered a
        /// change to autosend.
        /// </summary>
        private void ShowChangeDeviceConfigurationDialog()
        {
            if (!CheckIfBound())
            {
                return;
            }

            CommunicationExtension
                communicationExtension = _backgroundServiceHelper.BackgroundService.CommunicationExtension;

            if (communicationExtension.GetSetupState() == CommunicationExtension.DeviceSetupState.Connected)
            {
                CommunicationExtension.Device[]
                    devices = communicationExtension.GetDevices();

                if (devices.Length == 1)
                {
                    if (devices[0].SportidentDevice.OperatingMode == OperatingMode.Readout)
                    {
                        if (!communicationExtension.GetHasValidConfigurationForMode(CommunicationExtension.CommunicationMode.ReadCards))
                        {
                            ShowConfirmDeviceConfigurationChangeDialogToReadout(devices[0].SportidentDevice, delegate { ChangeDeviceConfigurationToReadout(); });
                        }
                    }
                    else
                    {
                        if (!communicationExtension.GetHasValidConfigurationForMode(CommunicationExtension.CommunicationMode.ReceiveAutosend))
                        {
                            ShowConfirmDeviceConfigurationChangeDialogToAutosend(devices[0].SportidentDevice, delegate { ChangeDeviceConfigurationAutosend(); });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The change is requested by starting the background service with a boolean extra on the
        /// intent; meanwhile the button shows startup at half progress in grey.
        /// </summary>
        private void ChangeDeviceConfigurationToReadout()
        {
            UpdateUiBeforeDeviceConfigurationChange();
            Intent intent = new Intent();
            intent.PutExtra("CHANGE_DEVICE_OPERATING_MODE_READOUT_FLAG", true);
            BackgroundServiceHelper.StartService(this, intent);
        }

        private void ChangeDeviceConfigurationAutosend()
        {
            UpdateUiBeforeDeviceConfigurationChange();
            Intent intent = new Intent();
            intent.PutExtra("CHANGE_DEVICE_OPERATING_MODE_AUTOSEND_FLAG", true);
            BackgroundServiceHelper.StartService(this, intent);
        }

        private void UpdateUiBeforeDeviceConfigurationChange()
        {
            SetProgressButtonText(Resource.String.startup);
            SetProgressButtonProgress(50);
            SetProgressButtonColor(false);
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.menu_amobilereader, menu);
            // The menu items come from the activity's menu resource and are handled in
            // OnOptionsItemSelected.
            return base.OnCreateOptionsMenu(menu);
        }

        /// <summary>
        /// Three items open separate activities. Home goes through OnBackPressed, so leaving by the
        /// up arrow also needs the double tap within two seconds.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Resource.Id.mi_menu_useraccount:
                    Intent intentUserAccount = new Intent();
                    intentUserAccount.SetClass(BaseContext, typeof(AUserAccount));
                    StartActivity(intentUserAccount);
                    break;
                case Resource.Id.mi_menu_settings:
                    Intent intentSettings = new Intent();
                    intentSettings.SetClass(BaseContext, typeof(ASettings));
                    StartActivity(intentSettings);
                    break;
                case Resource.Id.mi_menu_about:
                    Intent intentAbout = new Intent();
                    intentAbout.SetClass(BaseContext, typeof(AAbout));
                    StartActivity(intentAbout);
                    break;
                case Android.Resource.Id.Home:
                    OnBackPressed();
                    break;
                case Resource.Id.mi_menu_exit:
                    break;
                case Resource.Id.mi_menu_uploadAll:
                    break;
                default:
                    break;
            }

            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Fragments are added in tab order: card list, upload status, then session setup.
        /// </summary>
        private void SetupViewPager(ViewPager viewPager)
        {
            FragmentStandardAdapter
                adapter = new FragmentStandardAdapter(SupportFragmentManager);

            FragmentSessionCardList
                fragmentSessionCardList = new FragmentSessionCardList();
            adapter.AddFragment(fragmentSessionCardList, Resources.GetString(Resource.String.heading_cards));

            FragmentSessionStatus
                fragmentSessionStatus = new FragmentSessionStatus();
            adapter.AddFragment(fragmentSessionStatus, Resources.GetString(Resource.String.heading_upload));

            FragmentSessionSetup
                fragmentSessionSetup = new FragmentSessionSetup();
            adapter.AddFragment(fragmentSessionSetup, Resources.GetString(Resource.String.headline_settings));

            viewPager.Adapter = adapter;

            _viewPager.Adapter.NotifyDataSetChanged();
        }

        /// <summary>
        /// Each setter notifies straight away, so a run of three setter calls publishes three
        /// changes in a row.
        /// </summary>
        private void SetProgressButtonColor(bool colorGreen)
        {
            ProgressButtonExchange.IsGreen = colorGreen;
            ProgressButtonExchange.NotifyInformationChanged();
        }

        private void SetProgressButtonProgress(int progress)
        {
            ProgressButtonExchange.Progress = progress;
            ProgressButtonExchange.NotifyInformationChanged();
        }

        /// <summary>
        /// For the running-link text, a device count is added when more than one device exists.
        /// Example: 3 devices, 2 connected gives the text plus " (2/3)". With one device, or with
        /// no service yet, the plain text is used. The null-conditional chain allows calls before
        /// binding.
        /// </summary>
        private void SetProgressButtonText(int stringResourceId)
        {
            string
                text = Resources.GetString(stringResourceId);

            if (stringResourceId == Resource.String.link_running)
            {
                int
                    totalDevices = 0,
                    connectedDevices = 0;
                CommunicationExtension
                    communicationExtension = _backgroundServiceHelper?.BackgroundService?.CommunicationExtension;

                if (communicationExtension != null)
                {
                    CommunicationExtension.Device[]
                        devices = communicationExtension.GetDevices();
                    totalDevices = devices.Length;

                    foreach (CommunicationExtension.Device device in devices)
                    {
                        if (device.SetupState == CommunicationWrapper.SetupState.Connected)
                        {
                            connectedDevices++;
                        }
                    }
                }

                if (totalDevices > 1)
                {
                    text += $" ({connectedDevices}/{totalDevices})";
                }
            }

            SetProgressButtonText(text);
        }

        private void SetProgressButtonText(string text)
        {
            ProgressButtonExchange.Text = text;
            ProgressButtonExchange.NotifyInformationChanged();
        }

        /// <summary>
        /// Only inserted records are handled. An empty queue restarts the grace period, and
        /// automatic split-time printing reads the new record back by id before printing it.
        /// </summary>
        private void EventDatabase_DatabaseCardDataRecordChanged(object sender, EventDatabase.RecordChangedEventArgs<CardDataRecord> e)
        {
            if (e.ChangeType == EventDatabase.ChangeType.Inserted)
            {
                ResetUploadStateIfQueueIsEmpty();

                if (AppManager.Settings.AutoPrintSplitTimes)
                {
                    EventManager.Activities.StartNewPrintCardDataThread(this, EventManager.Activities.PrintCardData(EventDatabase.GetCardDataRecord(e.Record.Id)));
                }
            }
        }

        /// <summary>
        /// The upload runs on a new Task so the database reads do not block the caller. No
        /// not-uploaded ids sets AllUploaded. A missing extension or an exception from
        /// AddRangeAndUpload shows a toast and sets UploadFailed.
        /// </summary>
        public void TryToUploadAllCardData()
        {
            if (!EventManager.EventRecord.EventSettings.IsLinkedWithCenter)
            {
                ShowToast(Resources.GetString(Resource.String.event_record_not_linked_with_center));
            }
            else
            {
                new Task(delegate
                    {
                        List<System.Guid>
                            cardDataRecordIds = EventDatabase.GetCardDataRecordIds(EventManager.EventId, false);

                        if (cardDataRecordIds == null || cardDataRecordIds.Count == 0)
                        {
                            CenterIconExchange.UploadStatus = CenterIconExchange.UploadStatusType.AllUploaded;
                        }
                        else
                        {
                            if (UploadInBackgroundExtension == null)
                            {
                                Logger.Warn(TAG, "TryToUploadAllCardData", "UploadInBackgroundExtension is not available.");
                                ShowToast(Resources.GetString(Resource.String.upload_failed));
                                CenterIconExchange.UploadStatus = CenterIconExchange.UploadStatusType.UploadFailed;
                            }
                            else
                            {
                                try
                                {
                                    UploadInBackgroundExtension.AddRangeAndUpload(cardDataRecordIds);
                                    RefreshUploadFailingWarning();
                                    // Posted after the refresh's own UI update, so the banner ends
                                    // hidden even if the refresh had just shown it, until the next
                                    // check-timer run.
                                    HideUploadFailingWarningText();
                                }
                                catch (Exception e)
                                {
                                    Logger.Warn(TAG, "TryToUploadAllCardData", e, "AddRangeAndUpload failed.");
                                    ShowToast(Resources.GetString(Resource.String.upload_failed));
                                    CenterIconExchange.UploadStatus = CenterIconExchange.UploadStatusType.UploadFailed;
                                }
                            }
                        }
                    }).Start();
            }
        }

        /// <summary>
        /// System.Timers fires this on a worker thread, which is why the banner changes go through
        /// RunOnUiThread. The refresh also re-arms the timer for the next 10 seconds before the
        /// sound and flash start.
        /// </summary>
        private void _uploadWarningTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            RefreshUploadFailingWarning();
            PlaySoundIfUploadFailing();
            StartUploadWarningFlashTimer();
        }

        private void _uploadWarningFlashTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            ToggleUploadFailingWarningColor();
        }

        /// <summary>
        /// Acts only when some not-uploaded records are not in the queue. Example: 7 not uploaded
        /// and 3 queued opens the upload-all question; 3 and 3 does nothing.
        /// </summary>
        private void _ll_warning_Click(object sender, EventArgs e)
        {
            int notUploadedCardsInThisEvent = GetNumberOfNotUploadedCardsInThisEvent();

            if (notUploadedCardsInThisEvent > _queuedItemsCount)
            {
                ResetUploadStateIfQueueIsEmpty();
                ShowDialogVerifyUploadAll();
            }
        }

        /// <summary>
        /// Stopping first makes the restarted timer wait a full 10 seconds from this refresh.
        /// </summary>
        private void RefreshUploadFailingWarning()
        {
            StopUploadWarningTimer();
            RefreshUploadFailingWarningText();
            StartUploadWarningTimer();
        }

        /// <summary>
        /// True when the queue is non-empty and more than 15 seconds have passed since the last ok
        /// time, or when not-uploaded records outnumber queued ones. Example: queue 2 and last
        /// success 20 s ago gives true; queue 0 with 4 not uploaded gives true; queue 0 with 0 not
        /// uploaded gives false.
        /// </summary>
        private bool UploadIsFailingOrNotAllCardsQueued()
        {
            int notUploadedCardsInThisEvent = GetNumberOfNotUploadedCardsInThisEvent();

            if (_queuedItemsCount > 0 && DateTime.Now.Subtract(_uploadStateOkDateTime) > GRACE_TIME_BEFORE_UPLOAD_FAILED_WARNING)
            {
                return true;
            }

            return (notUploadedCardsInThisEvent - _queuedItemsCount) > 0;
        }

        /// <summary>
        /// The difference is the number of not-uploaded records that were never queued. It is
        /// passed as both the plural quantity and the format argument in the messages below.
        /// </summary>
        private void RefreshUploadFailingWarningText()
        {
            int notUploadedCardsInThisEvent = GetNumberOfNotUploadedCardsInThisEvent();
            int notQueuesCards = notUploadedCardsInThisEvent - _queuedItemsCount;

            if (AppManager.Settings.ShowWarningIfUploadIsFailing && UploadIsFailingOrNotAllCardsQueued())
            {
                string
                    heading,
                    warning,
                    warningPart2;

                // A non-empty queue means the upload is hanging. Example: 7 not uploaded with 3
                // queued gives "3 not transferred" plus "4 still need to be transmitted". When all
                // not-uploaded records are queued, a generic second line is shown instead.
                if (_queuedItemsCount > 0)
                {
                    heading = Resources.GetString(Resource.String.heading_upload_hanging);
                    warning = Resources.GetQuantityString(Resource.Plurals.num_cards_were_not_transferred_to_center, _queuedItemsCount, _queuedItemsCount);

                    if (notUploadedCardsInThisEvent > _queuedItemsCount)
                    {
                        warningPart2 = Resources.GetQuantityString(Resource.Plurals.cards_still_need_to_be_transmitted, notQueuesCards, notQueuesCards);
                    }
                    else
                    {
                        warningPart2 = Resources.GetString(Resource.String.warning_part2_upload_not_working);
                    }
                }
                else
                {
                    // With an empty queue, the warning fires only because records were never
                    // queued, so the not-queued count becomes the main message.
                    heading = Resources.GetString(Resource.String.heading_upload_not_working);
                    warning = Resources.GetQuantityString(Resource.Plurals.cards_still_need_to_be_transmitted, notQueuesCards, notQueuesCards);
                    warningPart2 = Resources.GetString(Resource.String.warning_part1_upload_not_working);
                }

                // The banner views are changed on the UI thread, because this method is also
                // reached from timer and Task threads.
                RunOnUiThread(delegate
                    {
                        _ll_warning.Visibility = ViewStates.Visible;
                        _tv_warningHeading.Text = heading;
                        _tv_warningMessage.Text = warning;
                        _tv_warningMessagePart2.Text = warningPart2;
                    });
            }
            else
            {
                HideUploadFailingWarningText();
            }
        }

        private void HideUploadFailingWarningText()
        {
            RunOnUiThread(delegate
                {
                    _ll_warning.Visibility = ViewStates.Gone;
                });
        }

        /// <summary>
        /// The sound repeats on its own thread, so the timer handler returns without waiting for
        /// playback.
        /// </summary>
        private void PlaySoundIfUploadFailing()
        {
            int notUploadedCardsInThisEvent = GetNumberOfNotUploadedCardsInThisEvent();

            if (AppManager.Settings.PlaySoundIfUploadIsFailing && UploadIsFailingOrNotAllCardsQueued())
            {
                new Thread(new ThreadStart(() =>
                    {
                        AndroidHelper.RepeatSound(AppManager.BaseContext, Resource.Raw.transmission_fail_bell, 5, 350);
                    })).Start();
            }
        }

        /// <summary>
        /// The grace period is measured from the last empty queue or the last success, so a queue
        /// that keeps draining never triggers the hanging warning.
        /// </summary>
        private void ResetUploadStateIfQueueIsEmpty()
        {
            if (_queuedItemsCount == 0)
            {
                _uploadStateOkDateTime = DateTime.Now;
            }
        }

        /// <summary>
        /// No restart after the session ends, and none while the activity is in the background
        /// unless background readout is enabled.
        /// </summary>
        private void StartUploadWarningTimer()
        {
            if (_sessionTerminated || (!ActivityInForeground && !AppManager.Settings.EnableReadoutInBackground))
            {
                return;
            }

            if (AppManager.Settings.ShowWarningIfUploadIsFailing || AppManager.Settings.PlaySoundIfUploadIsFailing)
            {
                _uploadWarningTimer?.Start();
            }
        }

        private void StopUploadWarningTimer()
        {
            _uploadWarningTimer?.Stop();
        }

        /// <summary>
        /// Flashing is only started while the activity is in the foreground.
        /// </summary>
        private void StartUploadWarningFlashTimer()
        {
            if (!ActivityInForeground)
            {
                return;
            }

            if (AppManager.Settings.ShowWarningIfUploadIsFailing || AppManager.Settings.PlaySoundIfUploadIsFailing)
            {
                _uploadWarningFlashTimer?.Start();
            }
        }

        private void StopUploadWarningFlashTimer()
        {
            _uploadWarningFlashTimer?.Stop();
        }

        /// <summary>
        /// Ticks with counter 0 to 10 alternate between colour 2 on even values and colour 1 on odd
        /// values. The tick with counter 11 stops the timer, resets the counter and leaves colour
        /// 1. That makes 12 ticks of 150 ms, about 1.8 seconds per burst.
        /// </summary>
        private void ToggleUploadFailingWarningColor()
        {
            if (_uploadWarningFlashCounter > 10)
            {
                StopUploadWarningFlashTimer();
                _uploadWarningFlashCounter = 0;
                SetUploadFailingWarningColor1();
            }
            else
            {
                if (_uploadWarningFlashCounter % 2 == 0)
                {
                    SetUploadFailingWarningColor2();
                }
                else
                {
                    SetUploadFailingWarningColor1();
                }

                _uploadWarningFlashCounter++;
            }
        }

        /// <summary>
        /// Colour 1 is the resting banner colour that every flash burst ends on.
        /// </summary>
        private void SetUploadFailingWarningColor1()
        {
            Color
                backgroundColor = new Color(ContextCompat.GetColor(this, Resource.Color.gb_red10_dark)),
                textColor = new Color(ContextCompat.GetColor(this, Resource.Color.gt_red10_light));

            SetUploadFailingWarningColor(backgroundColor, textColor);
        }

        private void SetUploadFailingWarningColor2()
        {
            Color
                backgroundColor = new Color(ContextCompat.GetColor(this, Resource.Color.gb_light_orange)),
                textColor = new Color(ContextCompat.GetColor(this, Resource.Color.gt_red10_light));

            SetUploadFailingWarningColor(backgroundColor, textColor);
        }

        /// <summary>
        /// The colours are applied on the UI thread because the flash timer ticks on a worker
        /// thread.
        /// </summary>
        private void SetUploadFailingWarningColor(Color backgroundColor, Color textColor)
        {
            RunOnUiThread(delegate
                {
                    _ll_warning.SetBackgroundColor(backgroundColor);
                    _tv_warningHeading.SetTextColor(textColor);
                    _tv_warningMessage.SetTextColor(textColor);
                    _tv_warningMessagePart2.SetTextColor(textColor);
                });
        }

        private int GetNumberOfNotUploadedCardsInThisEvent()
        {
            return EventDatabase.GetCardDataRecordsCount(EventManager.EventId, false);
        }

        /// <summary>
        /// Without an extension, the previous cached count is kept; with an extension, an empty
        /// queue also restarts the grace period.
        /// </summary>
        private void UpdateQueueCount()
        {
            if (UploadInBackgroundExtension == null)
            {
                return;
            }

            _queuedItemsCount = UploadInBackgroundExtension.QueueCount;
            ResetUploadStateIfQueueIsEmpty();
        }

        private void ShowDialogVerifyUploadAll()
        {
            // Yes runs TryToUploadAllCardData; the null callback means No only closes the dialog.
            ShowYesNoDialog(Resources.GetString(Resource.String.title_upload), Resources.GetString(Resource.String.upload_all_cards), delegate { TryToUploadAllCardData(); }, null);
        }
    }
}
