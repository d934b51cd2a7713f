/*
 * Keeps one wrapper per attached USB SPORTident device in a shared list and connects each one.
 * When a device has no USB access yet, it requests permission through a broadcast receiver first.
 * It also switches the connected stations between readout, detect, personal-data and autosend
 * modes. ConnectNewDevices drives connection: it prunes wrappers of detached devices, then creates
 * and subscribes a wrapper for each new device and either connects it or requests permission,
 * whose reply connects it later. Every wrapper state change is folded by GetSetupState into one
 * aggregate state, which is raised through SetupStateChanged and shown in the service
 * notification. Each mode setter first checks the configuration, detaches the card handlers,
 * attaches the handlers for its mode and records CommMode, so library card and punch events reach
 * the public events and the Process delegates.
 */
using Android.App;
using Android.Content;
using Android.Hardware.Usb;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using MiniReader.Application;
using MiniReader.Helpers;
using MiniReader.Services.Background;
using SportidentLib = SPORTident.Communication;

namespace MiniReader.Services.Background
{
    /// <summary>
    /// The communication extension helps to interact with one <see cref="SportidentLib.SportidentDevice"/>.
    /// </summary>
    public class CommunicationExtension
    {
        /// <summary>
        /// Passed as the first argument of the Logger calls in this class.
        /// </summary>
        public const string TAG = "CommunicationExtension";

        /// <summary>
        /// Occurs when setup state changed.
        /// </summary>
        public event EventHandler<SetupStateChangedEventArgs> SetupStateChanged;

        /// <summary>
        /// Raised with a null sender and null arguments each time the aggregate state comes out as
        /// Connected after a wrapper state change.
        /// </summary>
        public event EventHandler<EventArgs> DeviceConnected;

        /// <summary>
        /// Raised with a null sender and null arguments each time the aggregate state comes out as
        /// Disconnected after a wrapper state change.
        /// </summary>
        public event EventHandler<EventArgs> DeviceDisconnected;

        /// <summary>
        /// Raised after DeviceConnected, and only when at least one wrapper reports a valid
        /// configuration at that moment.
        /// </summary>
        public event EventHandler<EventArgs> OneValidCommunicationEstablished;

        public delegate void ProcessCardPunchDataDelegate(SPORTident.CardPunchData[] cardPunchData);

        public delegate void ProcessSportidentCardDelegate(SPORTident.SportidentCard[] sportidentCards);

        /// <summary>
        /// Snapshot of one wrapper taken at construction: the state enums are copied as values, so
        /// a Device does not follow later state changes of its wrapper.
        /// </summary>
        public class Device
        {
            public UsbDevice UsbDevice { get; private set; }
            public SportidentLib.SportidentDevice SportidentDevice { get; private set; }
            public CommunicationWrapper.SetupState SetupState { get; private set; }
            public CommunicationWrapper.ErrorState ErrorState { get; private set; }
            public CommunicationWrapper.StationMode StationMode { get; private set; }

            public Device(CommunicationWrapper commWrapper)
            {
                UsbDevice = commWrapper.UsbDevice;
                SportidentDevice = commWrapper.SportidentDevice;
                SetupState = commWrapper.CurrentSetupState;
                ErrorState = commWrapper.CurrentErrorState;
                StationMode = commWrapper.CurrentStationMode;
            }
        }

        /// <summary>
        /// Mode of the whole extension as stored in CommMode; None is set by SetModeNone and
        /// SetModeStopReceiveAutosend.
        /// </summary>
        public enum CommunicationMode
        {
            None,
            ReadCards,
            ReadPersonalDataOnly,
            DetectCards,
            ReceiveAutosend,
        }

        /// <summary>
        /// Aggregate over all wrappers as computed by GetSetupState, not the state of any single
        /// device.
        /// </summary>
        public enum DeviceSetupState
        {
            Disconnected,
            Connecting,
            Connected,
        }

        /// <summary>
        /// Filter for GetIsSupportedProductFamily; All matches any device with a SportidentDevice,
        /// the other two split on the SrrDongle product family.
        /// </summary>
        public enum SupportedProductFamily
        {
            All,
            AllExceptSrrDongles,
            SrrDongles
        }
        /// <summary>
        /// True only when the list is non-empty, at least one wrapper has a Comm object and the
        /// aggregate state is Connected; an empty list already fails the first two checks.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (!CheckIfCommunicationLibraryIsReady() ||
                    GetSetupState() != DeviceSetupState.Connected ||
                    _commWrappers.Count == 0)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Carries the aggregate state from GetSetupState, not the state of the wrapper that raised
        /// the change.
        /// </summary>
        public class SetupStateChangedEventArgs : EventArgs
        {
            public DeviceSetupState SetupState { get; private set; }

            public SetupStateChangedEventArgs(DeviceSetupState setupState)
            {
                SetupState = setupState;
            }
        }

        /// <summary>
        /// Used for notifications, toasts, string resources and registering the USB permission
        /// receiver.
        /// </summary>
        private readonly BackgroundService _service;
        /// <summary>
        /// Stays null until ConnectNewDevices runs; RequestPermission sends no system request while
        /// it is null.
        /// </summary>
        private UsbManager _usbManager;
        // these methods will be executed after receiving a sportident card after readout
        public ProcessSportidentCardDelegate ProcessSportidentCardData;
        /// <summary>
        /// Called with the punch array of each autosend punch that is neither a filtered check
        /// punch nor a SIAC service record; when null, only a warning is logged.
        /// </summary>
        public ProcessCardPunchDataDelegate ProcessAutosendCardPunchData;

        public CommunicationExtension(BackgroundService service)
        {
            _service = service;
        }

#region Communication Wrapper
        /// <summary>
        /// One wrapper per USB device, matched by DeviceName in GetCommWrapper. Methods that may
        /// call Disconnect while looping copy the list to an array first, because Disconnect
        /// removes from this list and changing a List inside foreach throws.
        /// </summary>
        private readonly List<CommunicationWrapper> _commWrappers = new List<CommunicationWrapper>();
#region Events
        /// <summary>
        /// If the device is still attached, the wrapper is closed and connected again in place and
        /// stays in the list; otherwise it is removed entirely.
        /// </summary>
        private void CommWrappers_DeviceNotAccessible(object sender, EventArgs e)
        {
            Logger.Warn(TAG, "CommWrapper_DeviceNotAccessible", "Device not accessible.");
            var commWrapper = (CommunicationWrapper)sender;

            if (DeviceManager.CheckIfDeviceIsStillAttached(commWrapper.UsbDevice))
            {
                TryToReconnect(commWrapper);
            }
            else
            {
                Disconnect(commWrapper);
            }
        }

        /// <summary>
        /// The only handling is a toast, and it shows only when debugging is enabled.
        /// </summary>
        private void CommWrappers_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            ShowDebugToast("Exception: " + e.ExceptionObject.ToString());
        }

        /// <summary>
        /// The aggregate is recomputed on every change. For example, if one wrapper drops to
        /// Disconnected while another is Connected, newState is Connected and the Connected branch
        /// runs again.
        /// </summary>
        private void CommWrappers_SetupStateChanged(object sender, EventArgs e)
        {
            DeviceSetupState newState = GetSetupState();
            _service.UpdateNotification(newState.ToString(), newState.ToString(), NotificationImportance.Low);

            OnSetupStateChanged(new SetupStateChangedEventArgs(newState));

            switch (newState)
            {
                case DeviceSetupState.Disconnected:
                    // The sender is the wrapper whose change triggered this call; this branch is
                    // reached only when the aggregate is Disconnected.
                    var currentCommWrapper = (CommunicationWrapper)sender;

                    // A wrapper whose device is still attached stays in the list so it can be
                    // connected again later; only wrappers of detached devices are dropped here.
                    if (!DeviceManager.CheckIfDeviceIsStillAttached(currentCommWrapper.UsbDevice))
                    {
                        // A failure while detaching or removing is logged and ignored, so
                        // DeviceDisconnected is still raised below.
                        try
                        {
                            UnsubscribeFromCommunicationWrapperEvents(currentCommWrapper);
                            _commWrappers.Remove(currentCommWrapper);
                        }
                        catch (Exception exc)
                        {
                            Logger.Warn(TAG, nameof(CommWrappers_SetupStateChanged), exc);
                        }
                    }
                    DeviceDisconnected?.Invoke(null, null);
                    break;
                case DeviceSetupState.Connected:
                    DeviceConnected?.Invoke(null, null);
                    if (GetHasOneValidConfiguration())
                    {
                        OneValidCommunicationEstablished?.Invoke(null, null);
                    }
                    break;
            }
        }
#endregion

        /// <summary>
        /// Builds a fresh Device snapshot for each wrapper at call time; with no wrappers the
        /// result is an empty array.
        /// </summary>
        public Device[] GetDevices()
        {
            return _commWrappers.Select(c => new Device(c)).ToArray();
        }

        /// <summary>
        /// Connected beats Connecting, which beats Disconnected; the first Connected wrapper ends
        /// the loop. Examples: {Connecting, Disconnected} gives Connecting, {Disconnected,
        /// Connected} gives Connected, and an empty list gives Disconnected.
        /// </summary>
        public DeviceSetupState GetSetupState()
        {
            DeviceSetupState deviceSetupState = DeviceSetupState.Disconnected;
            foreach (CommunicationWrapper commWrapper in _commWrappers)
            {
                if (commWrapper.CurrentSetupState == CommunicationWrapper.SetupState.Connected)
                {
                    return DeviceSetupState.Connected;
                }
                else if (commWrapper.CurrentSetupState == CommunicationWrapper.SetupState.Connecting)
                {
                    deviceSetupState = DeviceSetupState.Connecting;
                }
            }
            return deviceSetupState;
        }

        /// <summary>
        /// Unsubscribing first keeps repeated calls from attaching the handlers twice; removing a
        /// handler that is not attached has no effect in C#.
        /// </summary>
        private void SubscribeToCommunicationWrapperEvents(CommunicationWrapper commWrapper)
        {
            UnsubscribeFromCommunicationWrapperEvents(commWrapper);
            commWrapper.DeviceNotAccessible += CommWrappers_DeviceNotAccessible;
            commWrapper.UnhandledException += CommWrappers_UnhandledException;
            commWrapper.SetupStateChanged += CommWrappers_SetupStateChanged;
        }

        private void UnsubscribeFromCommunicationWrapperEvents(CommunicationWrapper commWrapper)
        {
            commWrapper.DeviceNotAccessible -= CommWrappers_DeviceNotAccessible;
            commWrapper.UnhandledException -= CommWrappers_UnhandledException;
            commWrapper.SetupStateChanged -= CommWrappers_SetupStateChanged;
        }

        /// <summary>
        /// Ready means at least one wrapper has a Comm object; other wrappers in the list may still
        /// have none.
        /// </summary>
        private bool CheckIfCommunicationLibraryIsReady()
        {
            foreach (CommunicationWrapper commWrapper in _commWrappers)
            {
                if (commWrapper.Comm != null)
                {
                    return true;
                }
            }
            return false;
        }

        private void OnSetupStateChanged(SetupStateChangedEventArgs e)
        {
            SetupStateChanged?.Invoke(this, e);
        }

        /// <summary>
        /// False unless IsConnected holds; after that, any one wrapper with a valid configuration
        /// is enough.
        /// </summary>
        public bool GetHasOneValidConfiguration()
        {
            if (!IsConnected)
            {
                return false;
            }
            foreach (CommunicationWrapper commWrapper in _commWrappers)
            {
                if (commWrapper.HasValidConfiguration())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Any single matching wrapper makes the result true. With All, this holds whenever the
        /// extension is connected and some wrapper has a SportidentDevice.
        /// </summary>
        public bool GetIsSupportedProductFamily(SupportedProductFamily supportedProductFamilies)
        {
            if (!IsConnected)
            {
                return false;
            }
            foreach (CommunicationWrapper commWrapper in _commWrappers)
            {
                if (GetIsSupportedProductFamily(commWrapper.SportidentDevice, supportedProductFamilies))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A wrapper without a SportidentDevice never matches, and a family value outside the three
        /// cases falls through to false.
        /// </summary>
        private bool GetIsSupportedProductFamily(SportidentLib.SportidentDevice device, SupportedProductFamily supportedProductFamilies)
        {
            if (device == null)
            {
                return false;
            }

            switch (supportedProductFamilies)
            {
                case SupportedProductFamily.All:
                    return true;
                case SupportedProductFamily.AllExceptSrrDongles:
                    return device.Product.ProductFamily != SportidentLib.ProductFamily.SrrDongle;
                case SupportedProductFamily.SrrDongles:
                    return device.Product.ProductFamily == SportidentLib.ProductFamily.SrrDongle;
            }
            return false;
        }

        /// <summary>
        /// The All check requires at least one wrapper with a SportidentDevice. The three readout
        /// modes need any readout station with a valid configuration. Autosend accepts a control
        /// station in autosend mode or a validly configured SRR dongle. None and unknown modes
        /// always give false.
        /// </summary>
        public bool GetHasValidConfigurationForMode(CommunicationMode communicationMode)
        {
            if (!IsConnected)
            {
                return false;
            }

            if (!GetIsSupportedProductFamily(SupportedProductFamily.All))
            {
                return false;
            }

            switch (communicationMode)
            {
                case CommunicationMode.DetectCards:
                case CommunicationMode.ReadCards:
                case CommunicationMode.ReadPersonalDataOnly:
                    foreach (CommunicationWrapper commWrapper in _commWrappers)
                    {
                        if (commWrapper.IsReadoutStationWithValidConfiguration())
                        {
                            return true;
                        }
                    }
                    return false;
                case CommunicationMode.ReceiveAutosend:
                    foreach (CommunicationWrapper commWrapper in _commWrappers)
                    {
                        if (commWrapper.IsControlStationInAutoSendMode() ||
                            commWrapper.IsSrrDongleWithValidConfiguration())
                        {
                            return true;
                        }
                    }
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Has a side effect: every wrapper whose device is detached or no longer answers is
        /// disconnected and removed. The result says whether any wrapper remains. The list is
        /// copied to an array because Disconnect changes it.
        /// </summary>
        public bool GetIsDeviceStillResponding()
        {
            if (!IsConnected)
            {
                return false;
            }
            CommunicationWrapper[] commWrappers = _commWrappers.ToArray();
            foreach (CommunicationWrapper commWrapper in commWrappers)
            {
                if (!DeviceManager.CheckIfDeviceIsStillAttached(commWrapper.UsbDevice) ||
                    !commWrapper.CheckIfDeviceStillResponding())
                {
                    Disconnect(commWrapper);
                }
            }
            return _commWrappers.Count > 0;
        }

        /// <summary>
        /// The stored UsbManager is reused by later permission requests. Detached wrappers are
        /// pruned first, then each attached device without a wrapper gets a new one. Devices that
        /// already have a wrapper, matched by DeviceName, are left alone, so repeated calls do not
        /// reconnect them.
        /// </summary>
        public void ConnectNewDevices(UsbManager usbManager)
        {
            Logger.LocalDebug(TAG, nameof(ConnectNewDevices),
                    "Start connecting " + DeviceManager.SportidentDevices.Length.ToString() + " devices");
            _usbManager = usbManager;

            CommunicationWrapper[] commWrappers = _commWrappers.ToArray();
            foreach (CommunicationWrapper commWrapper in commWrappers)
            {
                if (!DeviceManager.CheckIfDeviceIsStillAttached(commWrapper.UsbDevice))
                {
                    Logger.LocalDebug(TAG, nameof(ConnectNewDevices), "Remove detached device " +
                            DeviceManager.GetSerialNumber(commWrapper.UsbDevice));

                    Disconnect(commWrapper);
                }
            }

            foreach (UsbDevice usbDevice in DeviceManager.SportidentDevices)
            {
                if (!DeviceManager.CheckIfDeviceIsStillAttached(usbDevice))
                {
                    Logger.LocalDebug(TAG, nameof(ConnectNewDevices), "Ignore detached device " +
                            DeviceManager.GetSerialNumber(usbDevice));
                }
                else
                {
                    CommunicationWrapper commWrapper = GetCommWrapper(usbDevice);

                    if (commWrapper == null)
                    {
                        Logger.LocalDebug(TAG, nameof(ConnectNewDevices), "Connect new device " +
                                DeviceManager.GetSerialNumber(usbDevice));

                        commWrapper = new CommunicationWrapper(_usbManager, usbDevice);
                        // Subscribing before PrepareConnection makes sure the state changes raised
                        // while connecting are caught. The wrapper is added to the list before
                        // the connection attempt.
                        SubscribeToCommunicationWrapperEvents(commWrapper);
                        // The wrapper is added even when permission is still pending or the
                        // connection fails. The permission callback looks it up here by device
                        // name.
                        _commWrappers.Add(commWrapper);

                        PrepareConnection(commWrapper);
                    }
                    else
                    {
                        Logger.LocalDebug(TAG, "StartConnectingProcess", "Ignore initialized device " +
                                DeviceManager.GetSerialNumber(usbDevice));
                    }
                }
            }
        }

        /// <summary>
        /// Iterates a copy because each Disconnect removes its wrapper from the list.
        /// </summary>
        public void DisconnectAll()
        {
            CommunicationWrapper[] commWrappers = _commWrappers.ToArray();
            foreach (CommunicationWrapper commWrapper in commWrappers)
            {
                Disconnect(commWrapper);
            }
        }

        /// <summary>
        /// The device is closed first, then the handlers are detached and the wrapper is removed.
        /// After this the wrapper is no longer reachable from this class, and its state events are
        /// no longer handled.
        /// </summary>
        private void Disconnect(CommunicationWrapper commWrapper)
        {
            commWrapper.DisconnectDevice();
            UnsubscribeFromCommunicationWrapperEvents(commWrapper);
            _commWrappers.Remove(commWrapper);
        }

        /// <summary>
        /// The device is closed before Connect so the attempt starts from a closed state. If
        /// Connect throws, the wrapper is disconnected and removed rather than left half-open.
        /// </summary>
        private void TryToReconnect(CommunicationWrapper commWrapper)
        {
            Logger.LocalDebug(TAG, nameof(TryToReconnect), "SerialNumber = " + DeviceManager.GetSerialNumber(commWrapper.UsbDevice));

            commWrapper.DisconnectDevice();
            try
            {
                Connect(commWrapper);
            }
            catch (Exception exc)
            {
                Logger.Warn(TAG, nameof(TryToReconnect), exc);
                Disconnect(commWrapper);
            }
        }

        /// <summary>
        /// Without permission, the connection waits for the permission broadcast handled in
        /// _usbPermissionReceiver_OnReceiveEvent. A failed Connect here leaves the wrapper in the
        /// list and shows a toast.
        /// </summary>
        private void PrepareConnection(CommunicationWrapper commWrapper)
        {
            if (!commWrapper.HasPermissionToAccessDevice())
            {
                RequestPermission(commWrapper.UsbDevice);
            }
            else
            {
                try
                {
                    Connect(commWrapper);
                }
                catch (Exception exc)
                {
                    Logger.Warn(TAG, "DoConnectionPrepInService", exc);
                    ShowToast("Could not connect to device.");
                }
            }
        }

        /// <summary>
        /// The same action is used for the outgoing broadcast intent and the receiver's filter, so
        /// the receiver only gets these permission replies.
        /// </summary>
        private const string ACTION_USB_PERMISSION = "com.sportident.apps.minireader.USB_PERMISSION_RECEIVER";
        /// <summary>
        /// Created lazily once and reused for all later requests.
        /// </summary>
        private UsbPermissionReceiver _usbPermissionReceiver;
        /// <summary>
        /// Counts outstanding permission requests: the receiver is registered when the count goes
        /// from 0 to 1 and unregistered when replies bring it back to 0. With two devices, the
        /// first request registers the receiver (count 1) and the second does not (count 2). The
        /// first reply leaves it registered (count 1), and the second reply unregisters it (count
        /// 0).
        /// </summary>
        private int _pendingPermissionRequests;

        private void RequestPermission(UsbDevice dev)
        {
            Logger.Debug(TAG, nameof(RequestPermission), "Begin", null);

            var intent = new Intent(ACTION_USB_PERMISSION);
            // The variant is echoed back in the reply broadcast, and the handler compares it, so
            // replies meant for another app variant using the same action are ignored.
            intent.PutExtra("AppVariant", Application.AppManager.AppVariant.ToString());

            PendingIntent permissionIntent = PendingIntent.GetBroadcast(_service, 0, intent, 0);
            var filter = new IntentFilter(ACTION_USB_PERMISSION);

            _usbPermissionReceiver = _usbPermissionReceiver ?? new UsbPermissionReceiver();
            if (_pendingPermissionRequests++ == 0)
            {
                _service.RegisterReceiver(_usbPermissionReceiver, filter);
            }
            // Removing before adding keeps one attachment even across repeated requests; the
            // receiver's add accessor also refuses duplicates.
            _usbPermissionReceiver.OnReceiveEvent -= _usbPermissionReceiver_OnReceiveEvent;
            _usbPermissionReceiver.OnReceiveEvent += _usbPermissionReceiver_OnReceiveEvent;
            if (_usbManager != null)
            {
                Logger.Debug(TAG, nameof(RequestPermission), "RequestPermission", null);
                _usbManager.RequestPermission(dev, permissionIntent);
            }
        }

        /// <summary>
        /// Runs for each permission broadcast. It updates the request counter, finds the wrapper by
        /// the device from ExtraDevice, and connects it when the app variant matches. Replies for
        /// devices with no wrapper are dropped after the counter update. No permission-granted
        /// extra is read here; whether access works shows only in Connect, whose exceptions are
        /// caught below.
        /// </summary>
        private void _usbPermissionReceiver_OnReceiveEvent(object sender, Intent e)
        {
            Logger.Debug(TAG, nameof(_usbPermissionReceiver_OnReceiveEvent), "Begin", null);
            // Using <= and resetting to 0 keeps the counter from going below zero when more
            // replies arrive than were counted.
            if (_usbPermissionReceiver != null && --_pendingPermissionRequests <= 0)
            {
                // The receiver is unregistered after the last pending request has been
                // answered, so each RequestPermission call handles exactly one reply.
                _pendingPermissionRequests = 0;
                _usbPermissionReceiver.OnReceiveEvent -= _usbPermissionReceiver_OnReceiveEvent;
                _service.UnregisterReceiver(_usbPermissionReceiver);
            }

            var device = (UsbDevice)e.GetParcelableExtra(UsbManager.ExtraDevice);
            CommunicationWrapper commWrapper = GetCommWrapper(device);
            if (commWrapper == null)
            {
                return;
            }

            string appVariant = e.GetStringExtra("AppVariant");
            if (appVariant == Application.AppManager.AppVariant.ToString())
            {
                try
                {
                    Connect(commWrapper);
                }
                catch (Exception exc)
                {
                    Logger.Warn(TAG, nameof(_usbPermissionReceiver_OnReceiveEvent), exc);
                    ShowToast("Could not connect to the device.");
                }
            }
            else
            {
                Logger.Warn(TAG, nameof(_usbPermissionReceiver_OnReceiveEvent), "Other App variant requested for permission.");
            }
        }

        /// <summary>
        /// Forwards every matching broadcast to its subscribers, with the Context as the sender.
        /// </summary>
        private class UsbPermissionReceiver : BroadcastReceiver
        {
            /// <summary>
            /// The add accessor ignores a handler that is already in the invocation list, so
            /// subscribing the same method twice still calls it only once per broadcast.
            /// </summary>
            public event EventHandler<Intent> OnReceiveEvent
            {
                add
                {
                    if (_onReceiveEventHandler == null ||
                        !_onReceiveEventHandler.GetInvocationList().Contains(value))
                    {
                        _onReceiveEventHandler += value;
                    }
                }
                remove => _onReceiveEventHandler -= value;
            }

            private EventHandler<Intent> _onReceiveEventHandler;

            public override void OnReceive(Context context, Intent intent)
            {
                _onReceiveEventHandler?.Invoke(context, intent);
            }
        }

        /// <summary>
        /// Matches by DeviceName rather than by reference, since the UsbDevice from a permission
        /// intent need not be the same object as the one in the list. It returns the first match,
        /// or null when none matches.
        /// </summary>
        private CommunicationWrapper GetCommWrapper(UsbDevice device)
        {
            foreach (CommunicationWrapper commWrapper in _commWrappers)
            {
                if (commWrapper.UsbDevice.DeviceName == device.DeviceName)
                {
                    return commWrapper;
                }
            }
            return null;
        }

        /// <summary>
        /// Opens the device and then reads its system data; exceptions are not caught here, so
        /// every caller wraps this call.
        /// </summary>
        private void Connect(CommunicationWrapper commWrapper)
        {
            Logger.Debug(TAG, "DoConnection", "Begin", null);

            commWrapper.ConnectDevice();
            commWrapper.GetSystemData();
        }

        /// <summary>
        /// Changes the device operating mode.
        /// </summary>
        /// <param name="desiredOperatingMode">New operating mode.</param>
        public void ChangeDeviceOperatingMode(CommunicationMode desiredOperatingMode)
        {
            // Changing the mode requires exactly one wrapper; with zero or several, only a warning
            // is logged.
            if (_commWrappers.Count != 1)
            {
                Logger.Warn(TAG, nameof(ChangeDeviceOperatingMode),
                    "More or less than one device connected. Can not change device operating mode.");
                return;
            }

            // Rejects the single device when it is an SRR dongle, has no SportidentDevice, or the
            // extension is not connected.
            if (!GetIsSupportedProductFamily(SupportedProductFamily.AllExceptSrrDongles))
            {
                Logger.Warn(TAG, nameof(ChangeDeviceOperatingMode), "device not accessible or wrong type.");
                return;
            }

            ChangeDeviceOperatingMode(_commWrappers[0], _commWrappers[0].SportidentDevice, desiredOperatingMode);
        }

        /// <summary>
        /// The handler is removed before it is added, so repeated mode changes do not stack
        /// duplicate toasts; the outcome is reported through StationConfigWritten.
        /// </summary>
        private void ChangeDeviceOperatingMode(CommunicationWrapper commWrapper, SportidentLib.SportidentDevice sportidentDevice, 
            CommunicationMode desiredOperatingMode)
        {
            Logger.Debug(TAG, "DialogChangeOperatingMode_ACCEPT", "Begin", null);

            commWrapper.StationConfigWritten -= Cwn_StationConfigWritten;
            commWrapper.StationConfigWritten += Cwn_StationConfigWritten;
            commWrapper.SetSystemDataToReadoutMode(sportidentDevice, desiredOperatingMode);
        }

        /// <summary>
        /// Even an Ok write shows the cannot-change toast when the wrapper's configuration is not
        /// valid afterwards. The handler stays attached after it fires.
        /// </summary>
        private void Cwn_StationConfigWritten(object sender, SportidentLib.StationConfigurationEventArgs e)
        {
            if (e.Result == SportidentLib.StationConfigurationResult.Ok)
            {
                if (((CommunicationWrapper)sender).HasValidConfiguration())
                {
                    ShowToast(GetString(Resource.String.main_btn_reader_mode_changed));
                }
                else
                {
                    ShowToast(GetString(Resource.String.main_btn_cannot_change_mode));
                }
            }
            else
            {
                Logger.Warn(TAG, nameof(Cwn_StationConfigWritten), "Station configuration was not written successfully.");
                ShowToast(GetString(Resource.String.main_btn_cannot_change_mode));
            }
        }

        /// <summary>
        /// Set only by the mode setters. SetModeDetectOnly, SetModePersonalDataOnly and
        /// SetModeReadout leave it unchanged when no wrapper accepts the station mode.
        /// </summary>
        public CommunicationMode CommMode { get; private set; }

        /// <summary>
        /// Sets the communication mode to none depending on the current communication mode.
        /// </summary>
        public void SetModeNoneDependingOnCurrentMode()
        {
            if (!CheckIfCommunicationLibraryIsReady())
            {
                return;
            }

            // With None nothing happens. In the autosend case only the punch handlers are detached
            // and no station mode is sent.
            switch (CommMode)
            {
                case CommunicationMode.DetectCards:
                case CommunicationMode.ReadCards:
                case CommunicationMode.ReadPersonalDataOnly:
                    {
                        // in case one of the readout modes is turned on, we need to make sure that the SPORTident device can
                        // still be connected to another device - for example phone charging.
                        SetModeNone();
                    }
                    break;
                case CommunicationMode.ReceiveAutosend:
                    SetModeStopReceiveAutosend();
                    break;
            }
        }

        /// <summary>
        /// These events forward library events, so the sender is the library's Comm object.
        /// SiCardIn_DetectMode fires only in detect mode, while the other card events fire in
        /// readout and personal-data modes.
        /// </summary>
        public event EventHandler<SportidentLib.SiCardEventArgs> SiCardIn;
        public event EventHandler<SportidentLib.SiCardEventArgs> SiCardOut;
        public event EventHandler<SportidentLib.SiCardEventArgs> SiCardIn_DetectMode;
        public event EventHandler<SPORTident.SportidentCard> SiCardReadCompleteGetCard;
        public event EventHandler<SPORTident.InstructionEventArgs> SiCardReadFailed;
        public event EventHandler<ProgressChangedEventArgs> SiCardReadProgressChange;

        /// <summary>
        /// Detaches the card handlers, sets every wrapper inactive and sets CommMode to None
        /// regardless of what SetStationMode returns. Autosend punch handlers are not touched here.
        /// </summary>
        public void SetModeNone()
        {
            if (!CheckIfCommunicationLibraryIsReady())
            {
                return;
            }

            RemoveAllEvents();
            foreach (CommunicationWrapper commWrapper in _commWrappers)
            {
                commWrapper.SetStationMode(CommunicationWrapper.StationMode.Inactive);
            }
            CommMode = CommunicationMode.None;
            UpdateNotification(GetString(Resource.String.main_btn_station_mode_none));
        }

        /// <summary>
        /// Removes both the readout and the detect-mode SiCardIn handlers; the autosend
        /// TriggerPunchReceived handlers are not part of this set.
        /// </summary>
        private void RemoveAllEvents()
        {
            foreach (CommunicationWrapper commWrapper in _commWrappers)
            {
                commWrapper.Comm.SiCardIn -= Comm_SiCardIn;
                commWrapper.Comm.SiCardIn -= Comm_SiCardIn_DetectMode;
                commWrapper.Comm.SiCardReadCompleted -= Comm_SiCardReadCompleted;
                commWrapper.Comm.SiCardReadProgressChanged -= Comm_SiCardReadProgressChanged;
                commWrapper.Comm.CommunicationFailed -= Comm_CommunicationFailed;
                commWrapper.Comm.SiCardOut -= Comm_SiCardOut;
            }
        }

        /// <summary>
        /// Adds the readout handlers with no duplicate check, so callers run RemoveAllEvents first
        /// to avoid double delivery.
        /// </summary>
        private void SubscribeAllEvents()
        {
            foreach (CommunicationWrapper commWrapper in _commWrappers)
            {
                commWrapper.Comm.SiCardIn += Comm_SiCardIn;
                commWrapper.Comm.SiCardReadCompleted += Comm_SiCardReadCompleted;
                commWrapper.Comm.SiCardReadProgressChanged += Comm_SiCardReadProgressChanged;
                commWrapper.Comm.CommunicationFailed += Comm_CommunicationFailed;
                commWrapper.Comm.SiCardOut += Comm_SiCardOut;
            }
        }

        /// <summary>
        /// Attaches only the detect-mode SiCardIn handler, to every wrapper even when its
        /// SetStationMode fails. The result is true if any wrapper accepted the mode, and only then
        /// is CommMode updated.
        /// </summary>
        public bool SetModeDetectOnly()
        {
            if (!GetHasValidConfigurationForMode(CommunicationMode.DetectCards))
            {
                return false;
            }

            RemoveAllEvents();
            {
                bool res = false;
                foreach (CommunicationWrapper commWrapper in _commWrappers)
                {
                    commWrapper.Comm.SiCardIn += Comm_SiCardIn_DetectMode;
                    if (commWrapper.SetStationMode(CommunicationWrapper.StationMode.DetectCards))
                    {
                        res = true;
                    }
                }
                if (res)
                {
                    CommMode = CommunicationMode.DetectCards;
                    UpdateNotification(GetString(Resource.String.main_btn_station_mode_detect));
                }
                return res;
            }
        }

        /// <summary>
        /// Same pattern as SetModeReadout with the personal-data station mode: clean
        /// resubscription, then true if any wrapper accepted the mode.
        /// </summary>
        public bool SetModePersonalDataOnly()
        {
            if (!GetHasValidConfigurationForMode(CommunicationMode.ReadPersonalDataOnly))
            {
                return false;
            }
            RemoveAllEvents();
            SubscribeAllEvents();
            {
                bool res = false;
                foreach (CommunicationWrapper commWrapper in _commWrappers)
                {
                    if (commWrapper.SetStationMode(CommunicationWrapper.StationMode.ReadPersonalData))
                    {
                        res = true;
                    }
                }
                if (res)
                {
                    CommMode = CommunicationMode.ReadPersonalDataOnly;
                    UpdateNotification(GetString(Resource.String.main_btn_station_mode_personal));
                }
                return res;
            }
        }

        /// <summary>
        /// Removing before subscribing guarantees each readout handler is attached once per
        /// wrapper. The result is true if at least one wrapper accepted ReadCards.
        /// </summary>
        public bool SetModeReadout()
        {
            if (!GetHasValidConfigurationForMode(CommunicationMode.ReadCards))
            {
                return false;
            }

            RemoveAllEvents();
            SubscribeAllEvents();
            {
                bool res = false;

                foreach (CommunicationWrapper commWrapper in _commWrappers)
                {
                    if (commWrapper.SetStationMode(CommunicationWrapper.StationMode.ReadCards))
                    {
                        res = true;
                    }
                }
                if (res)
                {
                    CommMode = CommunicationMode.ReadCards;
                    UpdateNotification(GetString(Resource.String.main_btn_station_mode_personal));
                }
                return res;
            }
        }

        /// <summary>
        /// Shows a debug notification when debugging is enabled, then forwards the event unchanged.
        /// </summary>
        private void Comm_SiCardIn(object sender, SportidentLib.SiCardEventArgs e)
        {
            Logger.Debug(TAG, nameof(Comm_SiCardIn), "Begin", null);

            UpdateDebugNotification("CardIn");

            SiCardIn?.Invoke(sender, e);
        }

        /// <summary>
        /// Same as Comm_SiCardIn but raised through the detect-mode event, so listeners can tell
        /// detection apart from readout.
        /// </summary>
        private void Comm_SiCardIn_DetectMode(object sender, SportidentLib.SiCardEventArgs e)
        {
            Logger.Debug(TAG, nameof(Comm_SiCardIn_DetectMode), "Begin", null);
            UpdateDebugNotification("CardIn");

            SiCardIn_DetectMode?.Invoke(sender, e);
        }

        private void Comm_SiCardReadProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // ReadCardEvent is fired a few times. So setting device state to Reading here causes wrong device states.
            Logger.Debug(TAG, nameof(Comm_SiCardReadProgressChanged), "Begin", null);

            SiCardReadProgressChange?.Invoke(sender, e);
        }

        /// <summary>
        /// Only the first card is checked for null. The whole array goes to
        /// ProcessSportidentCardData, but SiCardReadCompleteGetCard receives only the first card.
        /// The delegate runs before the event.
        /// </summary>
        private void Comm_SiCardReadCompleted(object sender, SPORTident.SportidentDataEventArgs e)
        {
            Logger.Debug(TAG, nameof(Comm_SiCardReadCompleted), "Begin", null);

            UpdateDebugNotification("CardCompleted");

            if (e.HasCards)
            {
                if (e.Cards[0] != null)
                {
                    if (ProcessSportidentCardData != null)
                    {
                        ProcessSportidentCardData(e.Cards);
                    }
                    else
                    {
                        Logger.Warn(TAG, nameof(Comm_SiCardReadCompleted), "Can not invoke ProcessSportidentCardData, null");
                    }

                    SPORTident.SportidentCard card = e.Cards[0];

                    SiCardReadCompleteGetCard?.Invoke(sender, card);
                }
                else
                {
                    Logger.Warn(TAG, nameof(Comm_SiCardReadCompleted), "Has invalid Data");
                }
            }
            else
            {
                Logger.Warn(TAG, nameof(Comm_SiCardReadCompleted), "Has no Data");
            }
        }

        /// <summary>
        /// Logs the failing command byte and the source, plays the error tone when enabled, then
        /// forwards the failure.
        /// </summary>
        private void Comm_CommunicationFailed(object sender, SPORTident.InstructionEventArgs e)
        {
            Logger.Warn(TAG, nameof(Comm_CommunicationFailed), "Communication Failed", new Dictionary<string, string>()
            {
                { "CommandByte", e.Instruction.CommandByte.ToString() },
                { "Source", e.Source.ToString() },
            });

            PlayErrorToneIfNeeded();

            SiCardReadFailed?.Invoke(sender, e);
        }

        private void Comm_SiCardOut(object sender, SportidentLib.SiCardEventArgs e)
        {
            Logger.Debug(TAG, nameof(Comm_SiCardOut), "Begin", null);

            SiCardOut?.Invoke(sender, e);
        }

        public event EventHandler<SPORTident.SportidentDataEventArgs> AutosendPunchReceived;

#region Autosend

        /// <summary>
        /// Returns without changing CommMode when no wrapper has a valid autosend configuration.
        /// Each wrapper gets the duplicate buffer setting from AppManager, and the buffer is reset
        /// so earlier punches are not treated as duplicates. Stations are put in ReadCards station
        /// mode here.
        /// </summary>
        public void SetModeStartReceiveAutosend()
        {
            if (!GetHasValidConfigurationForMode(CommunicationMode.ReceiveAutosend))
            {
                return;
            }

            RemoveAllEvents();
            foreach (CommunicationWrapper commWrapper in _commWrappers)
            {
                commWrapper.Comm.TriggerPunchDuplicateBuffer = Application.AppManager.TRIGGER_PUNCH_DUPLICATE_BUFFER;
                commWrapper.Comm.ResetDuplicateBuffer();

                // SRR dongles get the handler that drops check punches, while other stations get
                // the plain one. Removing before adding keeps a single attachment, since
                // RemoveAllEvents does not cover these handlers.
                if (commWrapper.IsSrrDongleWithValidConfiguration())
                {
                    commWrapper.Comm.TriggerPunchReceived -= Comm_TriggerPunchReceivedDiscardCheck;
                    commWrapper.Comm.TriggerPunchReceived += Comm_TriggerPunchReceivedDiscardCheck;
                }
                else
                {
                    commWrapper.Comm.TriggerPunchReceived -= Comm_TriggerPunchReceived;
                    commWrapper.Comm.TriggerPunchReceived += Comm_TriggerPunchReceived;
                }
                commWrapper.SetStationMode(CommunicationWrapper.StationMode.ReadCards);
            }
            CommMode = CommunicationMode.ReceiveAutosend;
            UpdateNotification(GetString(Resource.String.main_btn_station_mode_read_autosend));
        }

        private void Comm_TriggerPunchReceived(object sender, SPORTident.SportidentDataEventArgs e)
        {
            Comm_TriggerPunchReceived(sender, e, false);
        }

        private void Comm_TriggerPunchReceivedDiscardCheck(object sender, SPORTident.SportidentDataEventArgs e)
        {
            Comm_TriggerPunchReceived(sender, e, true);
        }

        /// <summary>
        /// Only PunchData[0] is inspected, but the whole array is passed on. For example, a Check
        /// punch from an SRR dongle is dropped, while the same punch from another station reaches
        /// ProcessAutosendCardPunchData and then AutosendPunchReceived.
        /// </summary>
        private void Comm_TriggerPunchReceived(object sender, SPORTident.SportidentDataEventArgs e, bool ignoreCheck)
        {
            Logger.Debug(TAG, "Autosend punch received", "Begin", null);

            if (e.HasPunchData)
            {
                if ((e.PunchData[0].OperatingMode == SPORTident.OperatingMode.Check ||
                    e.PunchData[0].OperatingMode == SPORTident.OperatingMode.BeepDisabled) && ignoreCheck)
                {
                    // ignore check punch from SRR dongles.
                    return;
                }
                else
                {
                    if (e.PunchData[0].OperatingMode == SPORTident.OperatingMode.SIAC &&
                        e.PunchData[0].CodeNumber == 255)
                    {
                        // service record of SIAC punch device received
                        ProcessSiacServiceRecord(e.PunchData[0]);
                    }
                    else
                    {
                        if (ProcessAutosendCardPunchData != null)
                        {
                            ProcessAutosendCardPunchData(e.PunchData);
                        }
                        else
                        {
                            Logger.Warn(TAG, "Comm_TriggerAutosendPunchReceived", "Can not invoke ProcessAutosendCardPunchData.");
                        }

                        AutosendPunchReceived?.Invoke(sender, e);
                    }
                }
            }
            else
            {
                Logger.Warn(TAG, "Comm_TriggerAutosendPunchReceived", "Has no punch data.");
            }
        }


        /// <summary>
        /// Detaches both punch handlers from every wrapper and sets CommMode to None; the station
        /// mode on the devices is left as it is.
        /// </summary>
        public void SetModeStopReceiveAutosend()
        {
            if (!CheckIfCommunicationLibraryIsReady())
            {
                return;
            }

            foreach (CommunicationWrapper commWrapper in _commWrappers)
            {
                commWrapper.Comm.TriggerPunchReceived -= Comm_TriggerPunchReceived;
                commWrapper.Comm.TriggerPunchReceived -= Comm_TriggerPunchReceivedDiscardCheck;
            }
            CommMode = CommunicationMode.None;
            UpdateNotification(GetString(Resource.String.main_btn_station_mode_none));
        }

        /// <summary>
        /// Reads a 16-bit value from RawValue[7] (high byte) and RawValue[8] (low byte), so
        /// RawValue needs at least 10 entries. On a little-endian platform, bytes 0x01 and 0x2C
        /// give 300; doubled that is 600 minutes, logged as "10:0:0". Status byte values other than
        /// 0, 1 and 2 are logged as UNKNOWN. The result is only logged.
        /// </summary>
        private static void ProcessSiacServiceRecord(SPORTident.CardPunchData punchData)
        {
            ushort alfAktivSeconds = BitConverter.ToUInt16(new byte[] { punchData.RawValue[8], punchData.RawValue[7] }, 0);
            byte alfStatus = punchData.RawValue[9];
            string alfStatusString = "UNKNOWN";

            switch (alfStatus)
            {
                case 0: alfStatusString = "ALFWAITOFF"; break;
                case 1: alfStatusString = "ALFWAITON"; break;
                case 2: alfStatusString = "ALFON"; break;
            }

            TimeSpan alfAktivTime = new TimeSpan(0, alfAktivSeconds * 2, 0);
            // The hours come from TotalHours cast to int, so durations over a day show as hours
            // rather than days, and the parts are not zero-padded.
            string activeTime = (int)alfAktivTime.TotalHours + ":" + alfAktivTime.Minutes + ":" + alfAktivTime.Seconds;

            Logger.Debug(TAG, "TriggerPunchReceived", "SIAC service record received.", new Dictionary<string, string>()
            {
                { "ALF_STATUS", alfStatusString },
                { "Active time", activeTime }
            });
        }
#endregion

        /// <summary>
        /// Passes the same mode text for both string arguments at low importance.
        /// </summary>
        private void UpdateNotification(string mode)
        {
            _service.UpdateNotification(mode, mode, NotificationImportance.Low);
        }

        private void ShowToast(string text) => _service.ShowToast(text);

        /// <summary>
        /// A toast appears only when debugging is enabled in the settings.
        /// </summary>
        private void ShowDebugToast(string text)
        {
            if (Application.AppManager.Settings.DebuggingEnabled)
            {
                ShowToast(text);
            }
        }

        private string GetString(int resId) => _service.BaseContext.GetString(resId);

        /// <summary>
        /// Shown only with debugging enabled, and at high importance, unlike the low-importance
        /// mode notifications.
        /// </summary>
        private void UpdateDebugNotification(string update)
        {
            if (Application.AppManager.Settings.DebuggingEnabled)
            {
                _service.UpdateNotification(update, update, NotificationImportance.High);
            }
        }


        /// <summary>
        /// The tone plays only when a readout delegate is set and both the background readout
        /// setting and its acoustic feedback setting are enabled.
        /// </summary>
        private void PlayErrorToneIfNeeded()
        {
            if (ProcessSportidentCardData != null &&
                Application.AppManager.Settings.EnableReadoutInBackground &&
                Application.AppManager.Settings.EnableAcousticFeedbackForReadoutInBackground)
            {
                AndroidHelper.PlaySound(Application.AppManager.BaseContext, Resource.Raw.error);
            }
        }
        #endregion
    }
}
