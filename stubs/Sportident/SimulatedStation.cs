// Stands in for the station maker's SDK: the station itself, which the host plays. It holds the
// station's configuration, takes inserted cards and auto-send punches, and raises the events on
// every open Communication, one after another on its own worker thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using SPORTident.Communication;
using SPORTident.Communication.Events;
using SPORTident.supportclasses;

namespace SPORTident.Communication.Events
{
    /// <summary>
    /// Runs the actions posted to it in order on one background thread.
    /// </summary>
    public class EventQueue
    {
        private readonly BlockingCollection<Action> _actions = new BlockingCollection<Action>();
        private readonly object _lock = new object();
        private int _pending;

        public EventQueue()
        {
            new Thread(Run) { IsBackground = true, Name = "SimulatedStation" }.Start();
        }

        public void Post(Action action)
        {
            lock (_lock)
            {
                _pending++;
            }
            _actions.Add(action);
        }

        /// <summary>
        /// Waits until every posted action has run; false if that takes longer than the timeout.
        /// </summary>
        public bool WaitIdle(int timeoutMs)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_lock)
            {
                while (_pending > 0)
                {
                    int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0 || !Monitor.Wait(_lock, left))
                    {
                        return _pending == 0;
                    }
                }
                return true;
            }
        }

        private void Run()
        {
            foreach (Action action in _actions.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    // A handler's exception must not stop the station.
                    Console.Error.WriteLine("SimulatedStation: " + e);
                }
                lock (_lock)
                {
                    _pending--;
                    Monitor.PulseAll(_lock);
                }
            }
        }
    }
}

namespace SPORTident.Simulation
{
    public class SimulatedStation
    {
        // Codes of the clear, check, start and finish punches, as the app's test data has them.
        private const uint CLEAR_CODE = 1;
        private const uint CHECK_CODE = 2;
        private const uint START_CODE = 3;
        private const uint FINISH_CODE = 4;

        private readonly EventQueue _queue = new EventQueue();
        private readonly List<Communication.Communication> _open = new List<Communication.Communication>();
        private SportidentDevice _config;

        private SimulatedStation()
        {
            Reset();
        }

        public static SimulatedStation Instance { get; } = new SimulatedStation();

        /// <summary>
        /// The configuration on the station. GetSystemData reports a copy of it, SetSystemData
        /// changes it; the host may change it too, e.g. to another operating mode.
        /// </summary>
        public SportidentDevice Config
        {
            get { lock (_open) return _config; }
            set { lock (_open) _config = value; }
        }

        /// <summary>
        /// Back to a control station in Readout mode with auto-send off.
        /// </summary>
        public void Reset()
        {
            Config = new SportidentDevice
            {
                Product = new Product(ProductFamily.ControlStation, "Simulated station"),
                SerialNumber = "500001",
                FirmwareVersion = "1.0",
                CodeNumber = 10,
                OperatingMode = OperatingMode.Readout,
                AutoSendMode = false,
                LegacyProtocolMode = false,
            };
        }

        /// <summary>
        /// Inserts a card: each open Communication raises the events its CardsReadMode asks for.
        /// Times are times of day; a null time leaves that punch empty. Returns the card as read.
        /// </summary>
        public SportidentCard InsertCard(string siid, CardPersonalData personalData = null,
            TimeSpan? clear = null, TimeSpan? check = null, TimeSpan? start = null,
            IList<(uint Code, TimeSpan Time)> controls = null, TimeSpan? finish = null, CardType? cardType = null)
        {
            var card = new SportidentCard { Siid = siid, ReadoutDateTime = DateTime.Now };
            if (cardType.HasValue)
            {
                card.CardType = cardType.Value;
            }
            if (personalData != null)
            {
                card.PersonalData = personalData;
            }
            card.ClearPunch = CreatePunch(siid, CLEAR_CODE, OperatingMode.Clear, clear, PunchDataSource.CardReadout);
            card.CheckPunch = CreatePunch(siid, CHECK_CODE, OperatingMode.Check, check, PunchDataSource.CardReadout);
            card.StartPunch = CreatePunch(siid, START_CODE, OperatingMode.Start, start, PunchDataSource.CardReadout);
            card.FinishPunch = CreatePunch(siid, FINISH_CODE, OperatingMode.Finish, finish, PunchDataSource.CardReadout);
            foreach (var control in controls ?? new (uint Code, TimeSpan Time)[0])
            {
                card.ControlPunchList.Add(CreatePunch(siid, control.Code, OperatingMode.Control, control.Time, PunchDataSource.CardReadout));
            }

            PostToOpenCommunications(comm => comm.OnCardInserted(card));
            return card;
        }

        /// <summary>
        /// The station sends a punch as in auto-send; its mode is the station's operating mode.
        /// </summary>
        public CardPunchData SendPunch(string siid, uint code, TimeSpan time)
        {
            CardPunchData punch = CreatePunch(siid, code, Config.OperatingMode, time, PunchDataSource.Autosend);
            PostToOpenCommunications(comm => comm.OnPunchReceived(punch));
            return punch;
        }

        /// <summary>
        /// Waits until the station has raised all its events.
        /// </summary>
        public bool WaitIdle(int timeoutMs = 5000)
        {
            return _queue.WaitIdle(timeoutMs);
        }

        internal void Attach(Communication.Communication comm)
        {
            lock (_open)
            {
                if (!_open.Contains(comm))
                {
                    _open.Add(comm);
                }
            }
        }

        internal void Detach(Communication.Communication comm)
        {
            lock (_open)
            {
                _open.Remove(comm);
            }
        }

        internal void Post(Action action)
        {
            _queue.Post(action);
        }

        internal SportidentDevice ReadConfig()
        {
            return new SportidentDevice(Config);
        }

        /// <summary>
        /// Takes the settings of the given configuration; product, serial number and firmware stay
        /// the station's.
        /// </summary>
        internal bool WriteConfig(SportidentDevice device)
        {
            if (device == null)
            {
                return false;
            }
            lock (_open)
            {
                _config = new SportidentDevice(device)
                {
                    Product = _config.Product,
                    SerialNumber = _config.SerialNumber,
                    FirmwareVersion = _config.FirmwareVersion,
                };
            }
            return true;
        }

        private void PostToOpenCommunications(Action<Communication.Communication> raise)
        {
            Post(() =>
            {
                Communication.Communication[] open;
                lock (_open)
                {
                    open = _open.ToArray();
                }
                foreach (Communication.Communication comm in open)
                {
                    if (comm.IsOpen)
                    {
                        raise(comm);
                    }
                }
            });
        }

        private static CardPunchData CreatePunch(string siid, uint code, OperatingMode mode, TimeSpan? time, PunchDataSource source)
        {
            if (!time.HasValue)
            {
                return new CardPunchData();
            }
            return new CardPunchData(code, mode, siid, DateTime.Today.Add(time.Value))
            {
                ReadoutDateTime = DateTime.Now,
                Source = source,
            };
        }
    }
}
