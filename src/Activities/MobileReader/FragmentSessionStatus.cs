/*
 * Session status screen of the mobile reader. It shows the sign-in and automatic-upload state,
 * uploaded and total card counts, the upload queue and failed-attempt counters, and the connected
 * devices. Each Update method reads current values from static sources (CurrentUser, EventManager,
 * EventDatabase, ProgressButtonExchange) or from the activity's upload extension and background
 * service, then posts the view changes to the UI thread. The database and progress-button
 * subscriptions last from InitialiseFragment to DestroyFragment. The upload-extension
 * subscriptions last from OnUploadExtensionAvailable, which the base raises on each resume, until
 * OnPause. Sign-in details refresh whenever the visibility hint is set and after an "upload all".
 */
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using MiniReader.Adapters;
using MiniReader.Application;
using MiniReader.Application.Event;
using MiniReader.Services.Background;
using static MiniReader.Services.Background.CommunicationExtension;
using static MiniReader.Application.Event.EventDatabase;
using static MiniReader.Application.Event.EventManager;
using static MiniReader.Application.SportidentCenter;

namespace MiniReader.Activities.MobileReader
{
    public class FragmentSessionStatus : FragmentBaseClassAMobileReader
    {
        /// <summary>
        /// This field hides the base class TAG, so messages logged from this class carry this name,
        /// while the base class's own messages keep the base tag.
        /// </summary>
        private readonly string TAG = "FragmentSessionStatus";

        // center
        private TextView _tv_centerLoginStatus;
        private TextView _tv_automaticUploadStatus;
        private TextView _tv_cardUploadedValue;
        private TextView _tv_uploadQueueValue;
        private TextView _tv_failedUploadsValue;
        private Button _btn_uploadAll;
        private Button _btn_errorLog;

        // right
        private RecyclerView _recyclerView;
        private TextView _tv_noDeviceConnected;
        private TextView _tv_siDeviceHeading;

        /// <summary>
        /// A non-zero value, so the base class inflates this layout and calls InitialiseFragment.
        /// </summary>
        protected override int LayoutId { get; } = Resource.Layout.fragment_session_status;

        protected override void InitialiseFragment(View fragment)
        {
            InitializeUi(fragment);

            // A change on the progress button is used here as the signal to refresh the device
            // list. This handler is separate from the base class's own handler for the same event.
            ProgressButtonExchange.InformationChanged -= ProgressButtonExchange_InformationChanged;
            ProgressButtonExchange.InformationChanged += ProgressButtonExchange_InformationChanged;

            UpdateDeviceDetails();

            EventDatabase.DatabaseEventRecordChanged -= EventDatabase_DatabaseEventRecordChanged;
            EventDatabase.DatabaseEventRecordChanged += EventDatabase_DatabaseEventRecordChanged;

            UpdateTotalCardsInfos();
        }

        private void InitializeUi(View fragment)
        {
            // center
            _tv_centerLoginStatus = fragment.FindViewById<TextView>(Resource.Id.tv_centerLoginStatus);
            _tv_automaticUploadStatus = fragment.FindViewById<TextView>(Resource.Id.tv_mr_automaticUploadStatus);
            _tv_cardUploadedValue = fragment.FindViewById<TextView>(Resource.Id.tv_mr_cardUploadedValue);
            // The counters show "0" until the first refresh replaces them.
            _tv_cardUploadedValue.Text = "0";
            _tv_uploadQueueValue = fragment.FindViewById<TextView>(Resource.Id.tv_mr_uploadQueueValue);
            _tv_uploadQueueValue.Text = "0";
            _tv_failedUploadsValue = fragment.FindViewById<TextView>(Resource.Id.tv_mr_failedUploadsValue);
            _tv_failedUploadsValue.Text = "0";
            _btn_uploadAll = fragment.FindViewById<Button>(Resource.Id.btn_mr_uploadAll);
            _btn_errorLog = fragment.FindViewById<Button>(Resource.Id.btn_errorLog);
            _btn_uploadAll.Click -= _btn_uploadAll_Click;
            _btn_uploadAll.Click += _btn_uploadAll_Click;
            _btn_errorLog.Click -= _btn_errorLog_Click;
            _btn_errorLog.Click += _btn_errorLog_Click;

            // right
            _tv_siDeviceHeading = fragment.FindViewById<TextView>(Resource.Id.tv_mr_siDeviceHeading);
            _tv_noDeviceConnected = fragment.FindViewById<TextView>(Resource.Id.tv_noDeviceConnected);
            _recyclerView = fragment.FindViewById<RecyclerView>(Resource.Id.rv_devices);
            _recyclerView.SetLayoutManager(new LinearLayoutManager(fragment.Context));
            // The list starts with an empty adapter, and UpdateDeviceList refills it later. A new
            // adapter is created each time the view is built, so the click handler below is
            // attached once per adapter.
            _recyclerView.SetAdapter(new DeviceListAdapter(new Device[0]));
            ((DeviceListAdapter)_recyclerView.GetAdapter()).ChangeDeviceConfigurationClicked += FragmentSessionStatus_ChangeDeviceConfigurationClicked;
        }

        protected override void DestroyFragment()
        {
            EventDatabase.DatabaseEventRecordChanged -= EventDatabase_DatabaseEventRecordChanged;
            ProgressButtonExchange.InformationChanged -= ProgressButtonExchange_InformationChanged;
        }

        public override void OnPause()
        {
            // base.OnPause cancels any pending wait for the extension; the extension's own events
            // are detached here. Parent is dereferenced without a null check.
            base.OnPause();
            UnsubscribeUploadInBackgroundEvents();
        }

        public override bool UserVisibleHint
        {
            get => base.UserVisibleHint;
            // The setter runs on every visibility change, true or false, and refreshes login
            // details each time. If the fragment is not attached, that refresh is skipped.
            set
            {
                base.UserVisibleHint = value;
                updateUIWhenFragmentBecomesVisible();
            }
        }

        private void updateUIWhenFragmentBecomesVisible()
        {
            UpdateLoginInfos();
        }

        public override void OnUploadExtensionAvailable()
        {
            // Reached once the extension exists. The fragment subscribes first and then refreshes,
            // so the counters are correct without waiting for the next event.
            base.OnUploadExtensionAvailable();
            SubscribeUploadInBackgroundEvents();
            UpdateUploadQueueInfos();
        }

        private void SubscribeUploadInBackgroundEvents()
        {
            if (Parent.UploadInBackgroundExtension != null)
            {
                Parent.UploadInBackgroundExtension.FailedUploadAttemptsCounterChanged -= UploadInBackgroundExtension_FailedUploadAttemptsCounterChanged;
                Parent.UploadInBackgroundExtension.FailedUploadAttemptsCounterChanged += UploadInBackgroundExtension_FailedUploadAttemptsCounterChanged;
                Parent.UploadInBackgroundExtension.QueueCountChanged -= UploadInBackgroundExtension_QueueCountChanged;
                Parent.UploadInBackgroundExtension.QueueCountChanged += UploadInBackgroundExtension_QueueCountChanged;
            }
            else
            {
                Logger.Warn(TAG, "SubscribeUploadInBackgroundEvents", "uploadInBackgroundExtension is null");
            }
        }

        private void UnsubscribeUploadInBackgroundEvents()
        {
            if (Parent.UploadInBackgroundExtension != null)
            {
                Parent.UploadInBackgroundExtension.FailedUploadAttemptsCounterChanged -= UploadInBackgroundExtension_FailedUploadAttemptsCounterChanged;
                Parent.UploadInBackgroundExtension.QueueCountChanged -= UploadInBackgroundExtension_QueueCountChanged;
            }
        }

        /// <summary>
        /// The event's int value is ignored; UpdateUploadQueueInfos reads both counters again from
        /// the extension.
        /// </summary>
        private void UploadInBackgroundExtension_QueueCountChanged(object sender, int e)
        {
            UpdateUploadQueueInfos();
        }

        private void UploadInBackgroundExtension_FailedUploadAttemptsCounterChanged(object sender, int e)
        {
            UpdateUploadQueueInfos();
        }

        private void EventDatabase_DatabaseEventRecordChanged(object sender, EventRecordChangedEventArgs e)
        {
            UpdateTotalCardsInfos();
        }

        private void ProgressButtonExchange_InformationChanged(object sender, System.EventArgs e)
        {
            UpdateDeviceDetails();
        }

        private void _btn_uploadAll_Click(object sender, System.EventArgs e)
        {
            // When the user is not signed in, the login dialog runs the same three steps, but only
            // on success. Otherwise they run directly.
            if (!CurrentUser.SignedIn)
            {
                Parent?.ShowLoginDialog(successAction: () =>
                {
                    Parent?.RunOnUiThread(() =>
                    {
                        // "..." is a placeholder until the next queue-count refresh writes the
                        // real number.
                        _tv_uploadQueueValue.Text = "...";
                    });
                    Parent?.TryToUploadAllCardData();

                    // UpdateLoginInfos posts its own UI-thread work. Wrapping it here means any
                    // exception it throws while posting is logged instead of escaping.
                    TryToRunOnUiThread(() =>
                    {
                        UpdateLoginInfos();
                    });
                });
            }
            else
            {
                Parent?.RunOnUiThread(() =>
                {
                    _tv_uploadQueueValue.Text = "...";
                });
                Parent?.TryToUploadAllCardData();

                TryToRunOnUiThread(() =>
                {
                    UpdateLoginInfos();
                });
            }
        }

        private void _btn_errorLog_Click(object sender, System.EventArgs e)
        {
        }

        private void _btn_configureStation_Click(object sender, System.EventArgs e)
        {
        }

        #region UpdateViews

        private void UpdateAllInfos()
        {
            UpdateLoginInfos();
            UpdateUploadQueueInfos();
            UpdateTotalCardsInfos();
            UpdateDeviceDetails();
        }

        private void UpdateUploadQueueInfos()
        {
            // Values are read on the calling thread, and only the assignment is posted. Without an
            // extension, both counters show "-".
            string cardsQueuedForUpload;
            string failedUploadAttempts;

            if (Parent?.UploadInBackgroundExtension != null)
            {
                cardsQueuedForUpload = Parent.UploadInBackgroundExtension.QueueCount.ToString();

                failedUploadAttempts = Parent.UploadInBackgroundExtension.FailedUploadAttemptsCounter.ToString();
            }
            else
            {
                cardsQueuedForUpload = "-";
                failedUploadAttempts = "-";
                Logger.Warn(TAG, "UpdateUploadQueueInfos", "uploadInBackgroundExtension is null");
            }

            Parent?.RunOnUiThread(() =>
            {
                _tv_uploadQueueValue.Text = cardsQueuedForUpload;
                _tv_failedUploadsValue.Text = failedUploadAttempts;
            });
        }

        private void UpdateTotalCardsInfos()
        {
            // The two database counts are queried inside the posted lambda, so they run on the UI
            // thread.
            Parent?.RunOnUiThread(() =>
            {
                int allCards = GetCardDataRecordsCount(EventId);
                int cardsUploaded = GetCardDataRecordsCount(EventId, uploadSuccessful: true);
                // For example, 6 uploaded out of 10 cards gives "6 of 10".
                string cardsUploadedText = $"{cardsUploaded} of {allCards}";

                int queuedForUpload = 0;
                if (Parent?.UploadInBackgroundExtension != null)
                {
                    queuedForUpload = Parent.UploadInBackgroundExtension.QueueCount;
                }

                _tv_cardUploadedValue.Text = cardsUploadedText;
                // Enabled only while some card is neither uploaded nor queued. With 10 cards, 6
                // uploaded and 4 queued, 10 > 10 is false and the button is disabled; with 3
                // queued, it is enabled.
                _btn_uploadAll.Enabled = allCards > (cardsUploaded + queuedForUpload);
            });
        }

        private void UpdateLoginInfos()
        {
            Parent?.RunOnUiThread(() =>
            {
                if (CurrentUser.SignedIn)
                {
                    _tv_centerLoginStatus.Text = CurrentUser.LoginName;
                }
                else
                {
                    // Resources comes from the fragment, so this text lookup needs the fragment to
                    // still be attached when the lambda runs.
                    _tv_centerLoginStatus.Text = Resources.GetString(Resource.String.MR_signInRequired);
                }

                // EventManager.EventRecord and its EventSettings are dereferenced without null
                // checks.
                if (EventManager.EventRecord.EventSettings.AutoUploadPunchData)
                {
                    _tv_automaticUploadStatus.Text = Resources.GetString(Resource.String.MR_automaticUploadYes);
                }
                else
                {
                    _tv_automaticUploadStatus.Text = Resources.GetString(Resource.String.MR_automaticUploadNo);
                }
            });
        }

        #endregion

        private void UpdateDeviceDetails()
        {
            if (Parent == null)
            {
                return;
            }

            // An unbound background service is treated the same as having no devices. A null
            // anywhere in the chain below also yields null.
            if (!Parent.CheckIfBound())
            {
                UpdateDeviceDetails(null);
            }
            else
            {
                CommunicationExtension communicationExtension = Parent?._backgroundServiceHelper?.BackgroundService?.CommunicationExtension;
                UpdateDeviceDetails(communicationExtension?.GetDevices());
            }
        }

        private void UpdateDeviceDetails(Device[] devices)
        {
            Parent?.RunOnUiThread(() =>
            {
                // Null and empty arrays are handled the same way: the adapter gets an empty list,
                // and the no-device message is shown.
                if (devices == null || devices.Length == 0)
                {
                    ((DeviceListAdapter)_recyclerView.GetAdapter()).UpdateDeviceList(new Device[0]);
                    UpdateDeviceInformationVisibility(false);
                }
                else
                {
                    ((DeviceListAdapter)_recyclerView.GetAdapter()).UpdateDeviceList(devices);
                    UpdateDeviceInformationVisibility(true);
                }
            });
        }

        private void FragmentSessionStatus_ChangeDeviceConfigurationClicked(object sender, Device e)
        {
            // Only shows a toast naming the clicked device's product; no configuration is changed
            // here.
            Parent?.ShowToast("clicked on device: " + e.SportidentDevice.Product.ProductString);
        }

        private void UpdateDeviceInformationVisibility(bool visible)
        {
            // Showing the list hides both the no-device text and the device heading; hiding the
            // list shows both.
            if (visible)
            {
                _recyclerView.Visibility = ViewStates.Visible;
                _tv_noDeviceConnected.Visibility = ViewStates.Gone;
                _tv_siDeviceHeading.Visibility = ViewStates.Gone;
            }
            else
            {
                _recyclerView.Visibility = ViewStates.Gone;
                _tv_noDeviceConnected.Visibility = ViewStates.Visible;
                _tv_siDeviceHeading.Visibility = ViewStates.Visible;
            }
        }
    }
}
