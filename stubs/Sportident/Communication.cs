// Stands in for the station maker's SDK: the connection to a station. No bytes are parsed; what the
// station does comes from SPORTident.Simulation.SimulatedStation, on its worker thread.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using SPORTident.Communication.TranslatorClass;
using SPORTident.Communication.UsbDevice;
using SPORTident.Simulation;

namespace SPORTident.Communication
{
    public enum ProductFamily
    {
        Unknown = 0,
        SrrDongle,
        ControlStation,
        ControlStationNewBatt,
        SIM,
        SICard9,
        SICard10And11,
        SiTag,
    }

    public enum SimSrrFrequencyChannels
    {
        Red = 0,
        Blue,
    }

    /// <summary>
    /// Which card events an inserted card raises.
    /// </summary>
    public enum CardsReadMode
    {
        CardsIgnored = 0,
        Detect,
        ReadOnlyPersonal,
        Read,
    }

    public enum TargetDevice
    {
        AutomaticDetection = 0,
    }

    public enum StationConfigurationResult
    {
        Ok = 0,
        Failed,
    }

    public struct Product
    {
        public Product(ProductFamily productFamily, string productString)
        {
            ProductFamily = productFamily;
            ProductString = productString;
        }

        public ProductFamily ProductFamily { get; }

        public string ProductString { get; }

        public override string ToString() => ProductString;
    }

    /// <summary>
    /// A station's configuration.
    /// </summary>
    public class SportidentDevice
    {
        public SportidentDevice()
        {
        }

        public SportidentDevice(SportidentDevice other)
        {
            Product = other.Product;
            SerialNumber = other.SerialNumber;
            FirmwareVersion = other.FirmwareVersion;
            CodeNumber = other.CodeNumber;
            OperatingMode = other.OperatingMode;
            AutoSendMode = other.AutoSendMode;
            LegacyProtocolMode = other.LegacyProtocolMode;
            SimSrrUseModD3Protocol = other.SimSrrUseModD3Protocol;
            SimSrrChannel = other.SimSrrChannel;
        }

        public Product Product { get; set; }

        public string SerialNumber { get; set; }

        public string FirmwareVersion { get; set; }

        public int CodeNumber { get; set; }

        public OperatingMode OperatingMode { get; set; }

        public bool AutoSendMode { get; set; }

        public bool LegacyProtocolMode { get; set; }

        public byte SimSrrUseModD3Protocol { get; set; }

        public SimSrrFrequencyChannels SimSrrChannel { get; set; }
    }

    public class SiCardEventArgs : EventArgs
    {
        public SiCardEventArgs(SportidentCard card)
        {
            Card = card;
        }

        public SportidentCard Card { get; }
    }

    public class StationConfigurationEventArgs : EventArgs
    {
        public StationConfigurationEventArgs(SportidentDevice device, StationConfigurationResult result)
        {
            Device = device;
            Result = result;
        }

        public SportidentDevice Device { get; }

        public StationConfigurationResult Result { get; }
    }

    public class Communication
    {
        private static readonly int[] READ_PROGRESS = { 25, 50, 75, 100 };

        private readonly HashSet<string> _duplicateKeys = new HashSet<string>();
        private readonly Queue<string> _duplicateOrder = new Queue<string>();

        public event EventHandler<SiCardEventArgs> SiCardIn;
        public event EventHandler<SiCardEventArgs> SiCardOut;
        public event EventHandler<ProgressChangedEventArgs> SiCardReadProgressChanged;
        public event EventHandler<SportidentDataEventArgs> SiCardReadCompleted;
        public event EventHandler<InstructionEventArgs> CommunicationFailed;
        public event EventHandler<SportidentDataEventArgs> TriggerPunchReceived;
        public event EventHandler<StationConfigurationEventArgs> StationConfigRead;
        public event EventHandler<StationConfigurationEventArgs> StationConfigWritten;

        public DeviceInfo DeviceConnection { get; set; }

        public TargetDevice TargetDevice { get; set; }

        public CardsReadMode CardsReadMode { get; set; }

        /// <summary>
        /// The stub only stores these four flags and never reads them, so they change no event
        /// here. The SDK reads cards according to them.
        /// </summary>
        public bool AllowCardReadDuplicates { get; set; }

        public bool AllowCardReadSubSeconds { get; set; }

        public bool SiacMeasureBatteryOnRead { get; set; }

        public bool SiacReadonlyMode { get; set; }

        /// <summary>
        /// -1: found out on opening.
        /// </summary>
        public int BaudRate { get; set; }

        public bool IsOpen { get; private set; }

        /// <summary>
        /// How many of the last auto-send punches are kept to drop a punch that comes again.
        /// </summary>
        public int TriggerPunchDuplicateBuffer { get; set; }

        public SerialDataTranslator SerialDataTranslator { get; } = new SerialDataTranslator();

        /// <summary>
        /// Subscriptions stay across Close and Open.
        /// </summary>
        public void Open()
        {
            // The stub ignores DeviceConnection and BaudRate and opens no port, so Open cannot
            // fail for a missing or busy device. The SDK's Open connects to the device that
            // DeviceConnection names.
            IsOpen = true;
            SimulatedStation.Instance.Attach(this);
        }

        public void Close()
        {
            IsOpen = false;
            SimulatedStation.Instance.Detach(this);
        }

        /// <summary>
        /// Answers with StationConfigRead.
        /// </summary>
        public void GetSystemData()
        {
            SimulatedStation.Instance.Post(() =>
            {
                if (IsOpen)
                {
                    StationConfigRead?.Invoke(this, new StationConfigurationEventArgs(SimulatedStation.Instance.ReadConfig(), StationConfigurationResult.Ok));
                }
            });
        }

        /// <summary>
        /// Answers with StationConfigWritten and the configuration now on the station.
        /// </summary>
        public void SetSystemData(SportidentDevice device)
        {
            SimulatedStation.Instance.Post(() =>
            {
                if (IsOpen)
                {
                    bool written = SimulatedStation.Instance.WriteConfig(device);
                    StationConfigWritten?.Invoke(this, new StationConfigurationEventArgs(SimulatedStation.Instance.ReadConfig(),
                        written ? StationConfigurationResult.Ok : StationConfigurationResult.Failed));
                }
            });
        }

        public void ResetDuplicateBuffer()
        {
            lock (_duplicateKeys)
            {
                _duplicateKeys.Clear();
                _duplicateOrder.Clear();
            }
        }

        /// <summary>
        /// Raises the card events that CardsReadMode asks for; stops once the connection is closed.
        /// </summary>
        internal void OnCardInserted(SportidentCard card)
        {
            CardsReadMode mode = CardsReadMode;
            if (mode == CardsReadMode.CardsIgnored)
            {
                return;
            }

            var detected = new SportidentCard { Siid = card.Siid, CardType = card.CardType, ReadoutDateTime = card.ReadoutDateTime };
            SiCardIn?.Invoke(this, new SiCardEventArgs(detected));
            if (mode == CardsReadMode.Detect)
            {
                return;
            }

            foreach (int progress in READ_PROGRESS)
            {
                if (!IsOpen)
                {
                    return;
                }
                SiCardReadProgressChanged?.Invoke(this, new ProgressChangedEventArgs(progress, null));
            }

            if (!IsOpen)
            {
                return;
            }
            SportidentCard read = card;
            if (mode == CardsReadMode.ReadOnlyPersonal)
            {
                read = new SportidentCard { Siid = card.Siid, CardType = card.CardType, ReadoutDateTime = card.ReadoutDateTime, PersonalData = card.PersonalData };
            }
            SiCardReadCompleted?.Invoke(this, new SportidentDataEventArgs { Cards = new[] { read } });

            if (IsOpen)
            {
                SiCardOut?.Invoke(this, new SiCardEventArgs(detected));
            }
        }

        /// <summary>
        /// Raises TriggerPunchReceived, unless the punch is one of the last kept in the duplicate buffer.
        /// </summary>
        internal void OnPunchReceived(CardPunchData punch)
        {
            string key = punch.Siid + "/" + punch.CodeNumber + "/" + punch.PunchDateTime.Ticks;
            lock (_duplicateKeys)
            {
                if (TriggerPunchDuplicateBuffer > 0)
                {
                    if (!_duplicateKeys.Add(key))
                    {
                        return;
                    }
                    _duplicateOrder.Enqueue(key);
                    while (_duplicateOrder.Count > TriggerPunchDuplicateBuffer)
                    {
                        _duplicateKeys.Remove(_duplicateOrder.Dequeue());
                    }
                }
            }
            TriggerPunchReceived?.Invoke(this, new SportidentDataEventArgs { PunchData = new[] { punch } });
        }
    }
}

namespace SPORTident.Communication.UsbDevice
{
    public enum DeviceType
    {
        USBDongle = 0,
    }

    /// <summary>
    /// How the station is reached.
    /// </summary>
    public class DeviceInfo
    {
        public DeviceInfo(DeviceType deviceType, string name)
        {
            DeviceType = deviceType;
            Name = name;
        }

        public DeviceType DeviceType { get; }

        public string Name { get; }
    }
}

namespace SPORTident.Communication.TranslatorClass
{
    public class SerialDataToSendArgs : EventArgs
    {
        public byte[] Data { get; }

        /// <summary>
        /// Milliseconds; 0 or less: the default.
        /// </summary>
        public int Timeout { get; }
    }

    /// <summary>
    /// The byte path between the app's serial port and the connection. Bytes pushed in are accepted;
    /// the station's answers come from the simulation, so nothing is asked to be written.
    /// </summary>
    public class SerialDataTranslator
    {
        public event EventHandler<SerialDataToSendArgs> HandleWrite;

        public void PushIncomingData(byte[] data)
        {
        }
    }
}
