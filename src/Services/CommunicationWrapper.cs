/*
 * Wraps one USB device behind a small state machine. ConnectDevice checks permission and
 * interfaces, gets a serial port and starts a DeviceInteractor. Bytes that interactor receives are
 * pushed into the SPORTident Communication object's translator, and the translator's outgoing
 * writes go back out through the interactor. Three properties track progress: CurrentSetupState
 * (announced through SetupStateChanged), CurrentErrorState (any value other than None forces
 * Disconnected) and CurrentStationMode, which SetStationMode changes by opening Communication and
 * choosing a card read mode. GetSystemData and SetSystemDataToReadoutMode enter Setup and then
 * wait for one-shot configuration callbacks, which put the station back to Inactive.
 */
using System;
using System.Threading;
using System.Collections.Generic;

using SPORTident;
using SPORTident.Communication;
using SPORTident.Communication.UsbDevice;
using SPORTident.Communication.TranslatorClass;

using Android.Hardware.Usb;

using MiniReader.Services.Background;

namespace MiniReader.Services
{
    /// <summary>
    /// Holds at most one DeviceInteractor at a time, replaced on each ConnectDevice, while Comm is
    /// created once and reopened on every mode change other than Inactive.
    /// </summary>
    public class CommunicationWrapper
    {
        // CONTANTS

        public enum SetupState
        {
            /// <summary>
            /// Being the default value, Disconnected is where a new wrapper starts, without raising
            /// SetupStateChanged.
            /// </summary>
            Disconnected = 0,
            Connecting = 1,
            Connected = 2,
        }
        
        /// <summary>
        /// SetStationMode maps every mode except Inactive to an open Communication with a
        /// CardsReadMode. Setup and IgnoreCards both ignore cards; Setup differs only in blocking
        /// any further change except back to Inactive.
        /// </summary>
        public enum StationMode
        {
            Inactive = 0,
            Setup = 1,
            IgnoreCards = 2,
            DetectCards = 3,
            ReadPersonalData = 4,
            ReadCards = 5,
        }

        /// <summary>
        /// Any value other than None makes SetStationMode refuse changes until ConnectDevice gets a
        /// port and resets the error to None.
        /// </summary>
        public enum ErrorState
        {
            None = 0,
            UnknownConnectionError = 1,
            MissingInterface = 2,
            PermissionDenied = 3,
            WritingDataFailed = 4,
        }

        private const string TAG = "CommunicationWrapper";

        /// <summary>
        /// CheckIfDeviceStillResponding judges success by the write alone, not by any reply to
        /// these bytes.
        /// </summary>
        private readonly byte[] COMMAND_FOR_CHECK_AWAKE = new byte[] { 0xFF, 0x02, 0xF1, 0x00, 0xF1, 0x00, 0x03 };


        // MEMBER

        private DeviceInteractor _deviceInteractor;
        /// <summary>
        /// Used for permission checks and passed to each new DeviceInteractor, which opens the USB
        /// connection with it.
        /// </summary>
        private readonly UsbManager _usbManager;


        // EVENTS

        public event EventHandler<EventArgs> DeviceNotAccessible;
        /// <summary>
        /// Raised when a write fails with anything other than a Java IOException; those
        /// IOExceptions go to DeviceNotAccessible instead, and the interactor's own read errors are
        /// only logged.
        /// </summary>
        public event EventHandler<UnhandledExceptionEventArgs> UnhandledException;
        /// <summary>
        /// Raised after a GetSystemData request is answered, once the station is back to Inactive
        /// and SportidentDevice holds the configuration that was read.
        /// </summary>
        public event EventHandler<StationConfigurationEventArgs> StationConfigRead;
        /// <summary>
        /// Raised after a SetSystemDataToReadoutMode write completes, just after SetupStateChanged
        /// fires although the state stays Connected.
        /// </summary>
        public event EventHandler<StationConfigurationEventArgs> StationConfigWritten;
        /// <summary>
        /// SetSetupState raises this only when the state actually changes; RenewSetupState raises
        /// it every time.
        /// </summary>
        public event EventHandler<EventArgs> SetupStateChanged;


        // PROPERTIES

        public UsbDevice UsbDevice { get; private set; }

        /// <summary>
        /// Created by the first OpenCommunication and kept across closes, disconnects and
        /// reconnects; null until a mode other than Inactive is first set.
        /// </summary>
        public Communication Comm { get; private set; }

        /// <summary>
        /// Last configuration reported by a read or write callback; while it is null every Is...
        /// check returns false.
        /// </summary>
        public SportidentDevice SportidentDevice { get; private set; }

        /// <summary>
        /// Updated only when SetStationMode gets past its checks and the mode's Communication step.
        /// </summary>
        public StationMode CurrentStationMode { get; private set; }

        public SetupState CurrentSetupState { get; private set; }

        public ErrorState CurrentErrorState { get; private set; }


        // CONSTRUCTOR

        public CommunicationWrapper(UsbManager usbManager, UsbDevice device)
        {
            // Both arguments are required; nothing is opened until ConnectDevice.
            UsbDevice = device ?? throw new ArgumentNullException();
            _usbManager = usbManager ?? throw new ArgumentNullException();
        }


        // EVENT HANDLERS

        private void DeviceInteractor_DataReceived(object sender, DataReceivedEventArgs e)
        {
            // Runs on a task the interactor starts per received chunk; failures in the translator
            // are logged, not rethrown.
            TryToProcessDataReceivedFromDevice(e.Data);
        }

        private void DeviceInteractor_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only logged; interactor read errors change neither the error state nor the setup
            // state.
            Application.Logger.Warn(TAG, "DeviceInteractor_UnhandledException", e.ExceptionObject.ToString());
        }

        private void DeviceInteractor_Stopped(object sender, EventArgs e)
        {
            Application.Logger.LocalDebug(TAG, "DeviceInteractor_Stopped", "");
            // Explicit stops through TryToStopDeviceInteractor unsubscribe first, so this mainly
            // sees the interactor stopping itself after repeated fast empty reads. The wrapper
            // mirrors that by closing Communication and reporting Disconnected.
            TryToCloseCommunication();
            SetSetupState(SetupState.Disconnected);
        }

        private void SerialDataTranslator_HandleWrite(object sender, SerialDataToSendArgs e)
        {
            // The translator calls this whenever the library wants to send bytes. A failed write
            // becomes an error state and an event instead of an exception thrown back into the
            // library.
            TryToSendDataToDevice(e.Data, e.Timeout);
        }

        private void Comm_StationConfigRead(object sender, StationConfigurationEventArgs e)
        {
            // Unsubscribing first makes the handler fire once per GetSystemData call, which
            // subscribes again each time.
            Comm.StationConfigRead -= Comm_StationConfigRead;
            // Leaving Setup closes Communication, so after a read the station stays idle until the
            // caller picks a mode.
            SetStationMode(StationMode.Inactive);
            SportidentDevice = e.Device;
            // SportidentDevice is set before Connected is announced, so SetupStateChanged
            // listeners can already inspect the configuration.
            SetSetupState(SetupState.Connected);

            Application.Logger.Info(TAG, "Comm_StationConfigRead", "Station configuration read", new Dictionary<string, string>
            {
                { "ProductFamily", e.Device.Product.ProductFamily.ToString() },
                { "OperatingMode", e.Device.OperatingMode.ToString() },
            });

            OnStationConfigRead(e);
        }

        private void Comm_StationConfigWritten(object sender, StationConfigurationEventArgs e)
        {
            Comm.StationConfigWritten -= Comm_StationConfigWritten;
            SetStationMode(StationMode.Inactive);
            SportidentDevice = e.Device;
            // The state was already Connected, so RenewSetupState is used to still raise
            // SetupStateChanged and let listeners re-check the written configuration.
            RenewSetupState(SetupState.Connected);

            Application.Logger.Info(TAG, "c_StationConfigWritten", "Station configuration written", new Dictionary<string, string>
            {
                { "ProductFamily", e.Device.Product.ProductFamily.ToString() },
                { "OperatingMode", e.Device.OperatingMode.ToString() },
            });

            OnStationConfigWritten(e);
        }


        // PUBLIC METHODS

        public void ConnectDevice()
        {
            // Connecting is announced first. Each failure below sets an error state, which drops
            // the state back to Disconnected before the exception is thrown.
            SetSetupState(SetupState.Connecting);

            if (!HasPermissionToAccessDevice())
            {
                SetErrorState(ErrorState.PermissionDenied);
                throw new AccessToDeviceDeniedException();
            }

            // A device with no interfaces cannot yield a serial port, so it is refused early.
            if (UsbDevice.InterfaceCount < 1)
            {
                SetErrorState(ErrorState.MissingInterface);
                Application.Logger.LocalDebug(TAG, TAG, $"Device ignored because of missing interface: {DeviceManager.GetSerialNumber(UsbDevice)}");
                throw new FailedToGetPortForDeviceException();
            }

            // Any previous interactor is unsubscribed, stopped and dropped before a new port is
            // requested, so no older read thread keeps serving this wrapper.
            TryToStopDeviceInteractor();
            var port = DeviceManager.TryToGetPortForDevice(UsbDevice);
            if (port == null)
            {
                SetErrorState(ErrorState.UnknownConnectionError);
                throw new FailedToGetPortForDeviceException();
            }
            // Clearing the error only once a port is found is what lets SetStationMode work again
            // after an earlier failure.
            SetErrorState(ErrorState.None);

            var connectionSettings = new DefaultSerialConnectionSettings();
            _deviceInteractor = new DeviceInteractor(_usbManager, port, connectionSettings);
            SubscribeToDeviceInteractorEvents();
            // Start opens the port and launches the read thread; SetupState stays Connecting until
            // a configuration is read.
            _deviceInteractor.Start();
        }

        public void DisconnectDevice()
        {
            // Communication is closed while the port is still open, then the interactor is
            // stopped. Its Stopped event is unsubscribed by then, so Disconnected is set here
            // explicitly.
            TryToCloseCommunication();
            TryToStopDeviceInteractor();
            SetSetupState(SetupState.Disconnected);
        }

        public bool HasPermissionToAccessDevice()
        {
            return _usbManager.HasPermission(UsbDevice);
        }

        public bool CheckIfDeviceStillResponding()
        {
            try
            {
                // Any exception means false, including no interactor or a closed port; true only
                // means the port accepted the bytes.
                SendDataToDevice(COMMAND_FOR_CHECK_AWAKE);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public bool SetStationMode(StationMode stationMode)
        {
            // In an error state the request returns false and CurrentStationMode stays as it was.
            if (CurrentErrorState != ErrorState.None)
            {
                Application.Logger.Warn(TAG, "SetStationMode", $"Not allowed to change station mode if station is in error state.");
                return false;
            }

            // Once in Setup only Inactive is accepted; the configuration callbacks use that to
            // leave Setup after the pending read or write.
            if (CurrentStationMode == StationMode.Setup && stationMode != StationMode.Inactive)
            {
                Application.Logger.Warn(TAG, "SetStationMode", $"Not allowed to change station mode during setup.");
                return false;
            }

            switch (stationMode)
            {
                case StationMode.Inactive:
                    {
                        try
                        {
                            // Closing is best-effort: errors are logged and Inactive is still
                            // recorded.
                            TryToCloseCommunication();
                        }
                        catch (Exception e)
                        {
                            Application.Logger.Warn(TAG, "SetStationMode", e);
                        }
                        break;
                    }
                case StationMode.Setup:
                case StationMode.IgnoreCards:
                    {
                        try
                        {
                            // OpenCommunication throws DeviceNotReadyException when the interactor
                            // has no open port. That counts as a connection error, which also sets
                            // SetupState to Disconnected.
                            OpenCommunication();
                        }
                        catch (Exception e)
                        {
                            Application.Logger.Warn(TAG, "SetStationMode", e);
                            SetErrorState(ErrorState.UnknownConnectionError);
                            return false;
                        }
                        Comm.CardsReadMode = CardsReadMode.CardsIgnored;
                        break;
                    }
                case StationMode.DetectCards:
                    {
                        try
                        {
                            OpenCommunication();
                        }
                        catch (Exception e)
                        {
                            Application.Logger.Warn(TAG, "SetStationMode", e);
                            SetErrorState(ErrorState.UnknownConnectionError);
                            return false;
                        }
                        Comm.CardsReadMode = CardsReadMode.Detect;
                        break;
                    }
                case StationMode.ReadPersonalData:
                    {
                        try
                        {
                            OpenCommunication();
                        }
                        catch (Exception e)
                        {
                            Application.Logger.Warn(TAG, "SetStationMode", e);
                            SetErrorState(ErrorState.UnknownConnectionError);
                            return false;
                        }
                        Comm.CardsReadMode = CardsReadMode.ReadOnlyPersonal;
                        break;
                    }
                case StationMode.ReadCards:
                    {
                        try
                        {
                            OpenCommunication();
                        }
                        catch (Exception e)
                        {
                            Application.Logger.Warn(TAG, "SetStationMode", e);
                            SetErrorState(ErrorState.UnknownConnectionError);
                            return false;
                        }
                        Comm.CardsReadMode = CardsReadMode.Read;
                        break;
                    }
                // Unlisted values touch no Communication but are still recorded below.
                default: break;
            }
            CurrentStationMode = stationMode;

            return true;
        }

        public void GetSystemData()
        {
            // Setup opens Communication; the answer arrives later through Comm_StationConfigRead.
            SetStationMode(StationMode.Setup);
            // Removing before adding keeps exactly one subscription, even if an earlier request
            // was never answered.
            Comm.StationConfigRead -= Comm_StationConfigRead;
            Comm.StationConfigRead += Comm_StationConfigRead;
            Comm.GetSystemData();
        }

        public void SetSystemDataToReadoutMode(SportidentDevice currentDeviceConfig, CommunicationExtension.CommunicationMode desiredOperatingMode)
        {
            // Changes go to a new SportidentDevice built from the current one, and only that
            // object is written.
            var newDeviceConfig = new SportidentDevice(currentDeviceConfig);
            switch (desiredOperatingMode)
            {
                // All three readout-style modes produce the same settings: Readout, no auto-send,
                // no legacy protocol. IsReadoutStationWithValidConfiguration accepts exactly that.
                case CommunicationExtension.CommunicationMode.DetectCards:
                case CommunicationExtension.CommunicationMode.ReadCards:
                case CommunicationExtension.CommunicationMode.ReadPersonalDataOnly:
                {
                    newDeviceConfig.OperatingMode = OperatingMode.Readout;
                    newDeviceConfig.AutoSendMode = false;
                    newDeviceConfig.LegacyProtocolMode = false;
                    break;
                }
                // Auto-send keeps the current operating mode, so a station in Readout is refused.
                // This matches IsControlStationInAutoSendMode, which requires a mode other than
                // Readout.
                case CommunicationExtension.CommunicationMode.ReceiveAutosend:
                {
                    if (newDeviceConfig.OperatingMode == OperatingMode.Readout)
                    {
                        Application.Logger.Warn(TAG, "SetSystemDataToReadoutMode", $"Curent OperatingMode is infalid for ReceiveAutosend");
                        return;
                    }
                    newDeviceConfig.AutoSendMode = true;
                    newDeviceConfig.LegacyProtocolMode = false;
                    break;
                }
                default:
                {
                    Application.Logger.Warn(TAG, "SetSystemDataToReadoutMode", "Invalid desiredOperatingMode");
                    return;
                }
            }

            // Setup is entered only after the new settings are built, so rejected requests return
            // without opening Communication.
            SetStationMode(StationMode.Setup);
            // Same remove-then-add pattern as GetSystemData, so the write callback fires once.
            Comm.StationConfigWritten -= Comm_StationConfigWritten;
            Comm.StationConfigWritten += Comm_StationConfigWritten;
            Comm.SetSystemData(newDeviceConfig);
        }

        public bool HasValidConfiguration()
        {
            // Checks run in order and any single true is enough; with no configuration read yet
            // all three return false.
            if (IsSrrDongleWithValidConfiguration())      return true;
            if (IsControlStationInAutoSendMode())         return true;
            if (IsReadoutStationWithValidConfiguration()) return true;
            return false;
        }

        public bool IsSrrDongleWithValidConfiguration()
        {
            // Any SRR dongle counts as valid, whatever its modes.
            if (SportidentDevice?.Product.ProductFamily == ProductFamily.SrrDongle) return true;
            return false;
        }

        public bool IsControlStationInAutoSendMode()
        {
            // Both control station families are treated alike here and in the readout check.
            if (SportidentDevice?.Product.ProductFamily == ProductFamily.ControlStation 
             || SportidentDevice?.Product.ProductFamily == ProductFamily.ControlStationNewBatt)
            {
                if (
                       SportidentDevice.AutoSendMode == true
                    && SportidentDevice.OperatingMode != OperatingMode.Readout
                )
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsReadoutStationWithValidConfiguration()
        {
            if (
                   SportidentDevice?.Product.ProductFamily == ProductFamily.ControlStation
                || SportidentDevice?.Product.ProductFamily == ProductFamily.ControlStationNewBatt
            )
            {
                if (
                       SportidentDevice.OperatingMode == OperatingMode.Readout
                    && SportidentDevice.AutoSendMode == false
                    && SportidentDevice.LegacyProtocolMode == false
                )
                {
                    return true;
                }
            }
            return false;
        }

        // PRIVATE METHODS

        private void SubscribeToDeviceInteractorEvents()
        {
            // Unsubscribing first means repeated calls never attach a handler twice, which would
            // deliver each chunk twice.
            UnsubscribeFromDeviceInteractorEvents();
            _deviceInteractor.DataReceived += DeviceInteractor_DataReceived;
            _deviceInteractor.UnhandledException += DeviceInteractor_UnhandledException;
            _deviceInteractor.Stopped += DeviceInteractor_Stopped;
        }

        private void UnsubscribeFromDeviceInteractorEvents()
        {
            // Null before the first connect and after TryToStopDeviceInteractor.
            if (_deviceInteractor == null)
            {
                return;
            }

            _deviceInteractor.DataReceived -= DeviceInteractor_DataReceived;
            _deviceInteractor.UnhandledException -= DeviceInteractor_UnhandledException;
            _deviceInteractor.Stopped -= DeviceInteractor_Stopped;
        }

        private void SubscribeToSerialDataTranslatorEvents()
        {
            // Same guard against double subscription as for the interactor events.
            UnsubscribeFromSerialDataTranslatorEvents();
            Comm.SerialDataTranslator.HandleWrite += SerialDataTranslator_HandleWrite;
        }

        private void UnsubscribeFromSerialDataTranslatorEvents()
        {
            if (Comm == null)
            {
                return;
            }

            Comm.SerialDataTranslator.HandleWrite -= SerialDataTranslator_HandleWrite;
        }

        private void TryToProcessDataReceivedFromDevice(byte[] data)
        {
            try
            {
                // Bytes arriving before Comm exists are dropped by the null check.
                Comm?.SerialDataTranslator.PushIncomingData(data);
            }
            catch (Exception e)
            {
                Application.Logger.Warn(TAG, "TryToProcessDataReceivedFromDevice", e);
            }
        }

        private void TryToSendDataToDevice(byte[] data, int timeout)
        {
            try
            {
                SendDataToDevice(data, timeout);
            }
            catch (Exception e)
            {
                Application.Logger.Warn(TAG, "TryToSendDataToDevice", e);
                SetErrorState(ErrorState.WritingDataFailed);

                // A Java IOException is taken as the device being unreachable; any other failure
                // is raised as UnhandledException. Either way, the error state has already forced
                // Disconnected.
                if (e is Java.IO.IOException)
                {
                    OnDeviceNotAccessible(new EventArgs());
                }
                else 
                {
                    OnUnhandledException(new UnhandledExceptionEventArgs(e, false));
                }
            }
        }


        /// <summary>
        /// A timeout of -1, like any value of zero or less, makes the interactor use its ReadWaitMs
        /// setting.
        /// </summary>
        private void SendDataToDevice(byte[] data, int timeout = -1)
        {
            _deviceInteractor.SendDataToDevice(data, timeout);
        }

        private void TryToStopDeviceInteractor()
        {
            if (_deviceInteractor == null)
            {
                return;
            }

            // Handlers are detached before Stop, so the Stopped event that this stop raises never
            // reaches DeviceInteractor_Stopped.
            UnsubscribeFromDeviceInteractorEvents();
            try
            {
                if (_deviceInteractor.PortIsOpen)
                {
                    _deviceInteractor.Stop();
                }
            }
            catch (Exception e)
            {
                Application.Logger.Warn(TAG, "TryToStopDeviceInteractor", e);
            }
            // Dropped even if Stop failed; the next ConnectDevice builds a fresh one.
            _deviceInteractor = null;
        }

        private void OpenCommunication()
        {
            Application.Logger.LocalDebug(TAG, "OpenCommunication", "");

            // Communication is only opened over an interactor whose port is open.
            if (_deviceInteractor == null || !_deviceInteractor.PortIsOpen)
            {
                throw new DeviceNotReadyException();
            }

            if (Comm == null)
            {
                // Created once and reused; the initial CardsReadMode is overwritten by
                // SetStationMode right after opening.
                Comm = new Communication()
                {
                    DeviceConnection = new DeviceInfo(DeviceType.USBDongle, "SerialDevice"),
                    TargetDevice = TargetDevice.AutomaticDetection,
                    CardsReadMode = CardsReadMode.CardsIgnored,
                    AllowCardReadDuplicates = true,
                    AllowCardReadSubSeconds = true,
                    SiacMeasureBatteryOnRead = false,
                    SiacReadonlyMode = true
                };
            }

            // Closing first makes reopening start fresh and leaves no earlier HandleWrite
            // subscription behind.
            TryToCloseCommunication();
            try
            {
                // Any failure setting the baud rate counts as the device not being ready.
                Comm.BaudRate = -1;
            }
            catch (Exception e)
            {
                Application.Logger.Error(TAG, "OpenCommunication", e);
                throw new DeviceNotReadyException();
            }

            Comm.Open();

            // Subscribed after Open, so from then on library writes go out through the interactor.
            SubscribeToSerialDataTranslatorEvents();
        }

        private void TryToCloseCommunication()
        {
            try
            {
                // A second Close after a 100 ms pause is tried only if the first left Comm open.
                if (Comm != null && Comm.IsOpen)
                {
                    Comm.Close();
                    if (Comm.IsOpen)
                    {
                        Thread.Sleep(100);
                        Comm.Close();
                    }
                }

                // Runs even when Comm was not open, detaching the write handler whenever Comm
                // exists.
                UnsubscribeFromSerialDataTranslatorEvents();
            }
            catch (Exception e)
            {
                Application.Logger.Warn(TAG, "TryToCloseCommunication", e);
            }
        }

        private void SetSetupState(SetupState setupState)
        {
            // Example: Connecting to Connecting raises nothing, while Connecting to Connected
            // raises SetupStateChanged once.
            bool stateChanged = CurrentSetupState != setupState;

            CurrentSetupState = setupState;

            if (stateChanged)
            {
                OnSetupStateChanged(new EventArgs());
            }
        }

        private void RenewSetupState(SetupState setupState)
        {
            CurrentSetupState = setupState;
            OnSetupStateChanged(new EventArgs());
        }

        private void SetErrorState(ErrorState errorState)
        {
            if (errorState != ErrorState.None)
            {
                Application.Logger.LocalDebug(TAG, "SetErrorState", $"ErrorState = {errorState.ToString()}");
            }
            CurrentErrorState = errorState;
            // Any error other than None forces Disconnected; None leaves the setup state
            // unchanged.
            if (CurrentErrorState != ErrorState.None)
            {
                SetSetupState(SetupState.Disconnected);
            }
        }

        /// <summary>
        /// Each raiser does nothing without subscribers and runs subscribers on the calling thread.
        /// </summary>
        private void OnDeviceNotAccessible(EventArgs e)
        {
            DeviceNotAccessible?.Invoke(this, e);
        }

        private void OnUnhandledException(UnhandledExceptionEventArgs e)
        {
            UnhandledException?.Invoke(this, e);
        }

        private void OnStationConfigRead(StationConfigurationEventArgs e)
        {
            StationConfigRead?.Invoke(this, e);
        }

        private void OnStationConfigWritten(StationConfigurationEventArgs e)
        {
            StationConfigWritten?.Invoke(this, e);
        }

        private void OnSetupStateChanged(EventArgs e)
        {
            SetupStateChanged?.Invoke(this, e);
        }
    }
}
