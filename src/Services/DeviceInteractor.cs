/*
 * Reads from and writes to one USB serial port for CommunicationWrapper. Start opens the port and
 * launches a background thread that keeps calling ReadDataFromDevice. Each call holds a
 * process-wide lock for up to twenty reads and hands every nonempty chunk to DataReceived on its
 * own task. SendDataToDevice writes with one retry. Stop sets a cancel flag, closes the port and
 * raises Stopped on a task. The interactor also stops itself after three fast empty reads in a
 * row.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Android.Hardware.Usb;

using Hoho.Android.UsbSerial.Driver;

namespace MiniReader.Services
{
    /// <summary>
    /// Start can run again after Stop; the generation counter ends any read thread left over from
    /// the earlier run.
    /// </summary>
    class DeviceInteractor
    {
        // CONSTANTS

        private const string TAG = "DeviceInteractor";

        /// <summary>
        /// At most this many reads happen per lock hold before the lock is released for the 100 ms
        /// pause.
        /// </summary>
        private const int MAX_READ_ITERATIONS = 20;

        /// <summary>
        /// Pause after each received chunk before the next read, and between the two write
        /// attempts.
        /// </summary>
        private const int TASK_DELAY_AFTER_RECEIVING_DATA_MS = 300;
        private const int TASK_DELAY_AFTER_READ_OPERATION_MS = 100;

        /// <summary>
        /// An empty read returning faster than this is counted; three such reads in a row stop the
        /// interactor.
        /// </summary>
        private const double PORT_READ_FAILED_THRESHOLD_MS = 5d;
        private const double PORT_READ_FAILED_MAX_COUNT = 3d;


        /// <summary>
        /// Static, so reads are serialized across every interactor in the process, not just this
        /// one.
        /// </summary>
        private static readonly object _globalSerialReadLock = new object();
        private static readonly object _globalSerialWriteLock = new object();


        // MEMBERS

        private readonly UsbManager _usbManager;
        private readonly IUsbSerialPort _port;
        private readonly ISerialConnectionSettings _connectionSettings;

        /// <summary>
        /// Set by Stop and cleared by Start; the read thread, ReadDataFromDevice and
        /// SendDataToDevice all check it.
        /// </summary>
        private bool _cancelCommunicationLoop;
        /// <summary>
        /// Each Start increments it. A read thread keeps looping only while the value it captured
        /// still matches, so a thread from an earlier Start ends after its current pass.
        /// </summary>
        private volatile int _communicationLoopGeneration;

        /// <summary>
        /// Counts consecutive fast empty reads across ReadDataFromDevice calls; reset by any data
        /// and by an empty read slower than the threshold.
        /// </summary>
        private int _portReadFailedCounter;

        private long _debugCounter;
        private string _deviceSerialNumber;


        // PROPERTIES

        public bool PortIsOpen { get; private set; }

        // EVENTS

        public event EventHandler<DataReceivedEventArgs> DataReceived;
        public event EventHandler<UnhandledExceptionEventArgs> UnhandledException;
        public event EventHandler<EventArgs> Stopped;


        // CONSTRUCTOR

        public DeviceInteractor(
            UsbManager usbManager,
            IUsbSerialPort port,
            ISerialConnectionSettings connectionSettings)
        {
            _usbManager = usbManager;
            _port = port;
            _connectionSettings = connectionSettings;

            // Cached so Stop and the read thread can log it.
            _deviceSerialNumber = DeviceManager.GetSerialNumber(_port.Driver.Device);
        }

        ~DeviceInteractor()
        {
            Application.Logger.LocalDebug(TAG, "~DeviceInteractor", "");
            // If the port is still open at collection, this closes it and raises Stopped;
            // otherwise Stop only sets the flag.
            Stop();
        }


        // PUBLIC METHODS

        public void Start()
        {
            Application.Logger.LocalDebug(TAG, "Start", $"Serial number: {DeviceManager.GetSerialNumber(_port.Driver.Device)}");

            // Starting an interactor whose port is open is refused.
            if (PortIsOpen)
            {
                throw new InvalidOperationException();
            }

            // If OpenPort throws, the flag and generation stay untouched and no thread starts.
            OpenPort();

            _cancelCommunicationLoop = false;
            _communicationLoopGeneration++;
            RunCommunicationsTask();
        }

        public void Stop()
        {
            Application.Logger.LocalDebug(TAG, "Stop", $"Serial number: {_deviceSerialNumber}");

            // Set first so the read loop and later writes return as soon as they next check it.
            _cancelCommunicationLoop = true;

            // Only the call that actually closes the port raises Stopped, so a second Stop or a
            // later finalizer raises nothing.
            if (PortIsOpen)
            {
                ClosePort();

                // ReSharper disable once ObjectCreationAsStatement
                // Inform subscribes, but do not wait for any result to arrive
                new Task(() =>
                {
                    OnStopped(new EventArgs());
                }).Start();
            }
        }

        public void SendDataToDevice(byte[] data, int timeout)
        {
            if (!PortIsOpen)
            {
                Application.Logger.Warn(TAG, "SendDataToDevice", "Aborted. Port is not open.");
                throw new InvalidOperationException();
            }

            // Example: a timeout of 0 or -1 becomes ReadWaitMs.
            if (timeout <= 0)
            {
                timeout = _connectionSettings.ReadWaitMs;
            }

            try
            {
                // After Stop, a write on a port still marked open is skipped without error.
                if (_cancelCommunicationLoop)
                {
                    return;
                }

                try
                {
                    Application.Logger.LocalDebug(TAG, "SendDataToDevice", $"Serial number: {_deviceSerialNumber} / Length: {data.Length}");
                    _port.Write(data, timeout);
                }
                catch (Exception)
                {
                    Application.Logger.Warn(TAG, "SendDataToDevice", "First try failed, trying again.");
                    // One retry after 300 ms; if it also fails, the outer catch logs and rethrows
                    // to the caller.
                    Thread.Sleep(TASK_DELAY_AFTER_RECEIVING_DATA_MS);
                    _port.Write(data, timeout);
                }
            }
            catch (Exception e)
            {
                Application.Logger.Warn(TAG, "SendDataToDevice", $"Second try failed: {e.Message}");
                throw e;
            }
        }

        // PRIVATE METHODS

        private void OpenPort()
        {
            var connection = _usbManager.OpenDevice(_port.Driver.Device);
            // A null connection from the USB manager becomes FailedToOpenDeviceException.
            if (connection == null)
            {
                throw new FailedToOpenDeviceException();
            }

            try
            {
                _port.Open(connection);
                PortIsOpen = true;
            }
            catch (Exception e)
            {
                Application.Logger.Warn(TAG, "OpenPort.Open", e);
                throw e;
            }

            try
            {
                // Line parameters come from the settings object the caller passed in.
                _port.SetParameters(_connectionSettings.BaudRate,
                                    _connectionSettings.DataBits,
                                    _connectionSettings.StopBits,
                                    _connectionSettings.Parity);
            }
            catch (Exception e)
            {
                Application.Logger.Warn(TAG, "OpenPort.SetParameters", e.Message, new System.Collections.Generic.Dictionary<string, string>()
                {
                    { "BaudRate", _connectionSettings.BaudRate.ToString() },
                });
                throw e;
            }
        }

        private void ClosePort()
        {
            _port.Close();
            PortIsOpen = false;
        }

        private void RunCommunicationsTask()
        {
            // Nothing starts if Stop already ran.
            if (_cancelCommunicationLoop)
            {
                return;
            }

            // Captured once per thread and compared on every pass.
            var generation = _communicationLoopGeneration;

            // ReSharper disable once ObjectCreationAsStatement
            new Thread(() =>
            {
                do
                {
                    ReadDataFromDevice();

                    // This is only used to write a log entry every now and then to check if the method is still running.
                    if (_debugCounter++ % 20 == 0)
                    {
                        Application.Logger.LocalDebug(TAG, "RunCommunicationsTask", $"Serial number: {_deviceSerialNumber} / Counter: {_debugCounter}");
                    }
                    // Checked before sleeping, so Stop ends the thread without waiting the extra
                    // 100 ms.
                    if (_cancelCommunicationLoop)
                    {
                        break;
                    }

                    Thread.Sleep(TASK_DELAY_AFTER_READ_OPERATION_MS);

                } while (!_cancelCommunicationLoop && generation == _communicationLoopGeneration);
            }).Start();
        }

        private void ReadDataFromDevice()
        {
            int readBytes;
            // One buffer per call; each chunk is copied to its own array before going to a task,
            // so the next read can reuse the buffer.
            byte[] buf = new byte[_connectionSettings.BufferSize];

            int counter = 0;
            double timeDiffMs;

            DateTime timeDebug1 = DateTime.Now;
            
            Application.Logger.LocalDebug(TAG, "ReadDataFromDevice",
                $"Serial number: {_deviceSerialNumber} / Thread: {Thread.CurrentThread.ManagedThreadId} / Waiting for lock release ...");
            lock (_globalSerialReadLock)
            {
                Application.Logger.LocalDebug(TAG, "ReadDataFromDevice",
                    $"Serial number: {_deviceSerialNumber} / ... done, timeDiffMs: {(DateTime.Now - timeDebug1).TotalMilliseconds}");

                // counter goes from 0 to 1 on entry, so at most MAX_READ_ITERATIONS (20) reads
                // happen; an empty read ends the call sooner through the return below.
                while (counter++ < MAX_READ_ITERATIONS)
                {
                    if (_cancelCommunicationLoop)
                    {
                        Application.Logger.LocalDebug(TAG, "ReadDataFromDevice",
                            $"Serial number: {_deviceSerialNumber} / Communication loop cancelled.");
                        break;
                    }

                    try
                    {
                        DateTime timeDebug = DateTime.Now;
                        readBytes = _port.Read(buf, _connectionSettings.ReadWaitMs);
                        timeDiffMs = (DateTime.Now - timeDebug).TotalMilliseconds;

                        Application.Logger.LocalDebug(TAG, "ReadDataFromDevice",
                            $"Serial number: {_deviceSerialNumber} / _port.Read() complete, timeout: {_connectionSettings.ReadWaitMs}, timeDiffMs: {timeDiffMs}");
                    }
                    catch (Exception e)
                    {
                        // Read failures after Stop are not reported. Others are logged and raised
                        // on a task, and either way the call ends.
                        if (!_cancelCommunicationLoop)
                        {
                            Application.Logger.Warn(TAG, "ReadDataFromDevice", e);
                            // ReSharper disable once ObjectCreationAsStatement
                            new Task(() =>
                            {
                                OnUnhandledException(new UnhandledExceptionEventArgs(e, false));
                            }).Start();
                        }
                        break;
                    }

                    if (readBytes > 0)
                    {
                        Application.Logger.LocalDebug(TAG, "ReadDataFromDevice", $"Serial number: {_deviceSerialNumber} / Counter: {counter}");
                        var data = new byte[readBytes];
                        Array.Copy(buf, data, readBytes);

                        // ReSharper disable once ObjectCreationAsStatement
                        new Task(() =>
                        {
                            OnDataReceived(new DataReceivedEventArgs(data));
                        }).Start();
                        // The 300 ms pause happens while still holding the lock, and reading then
                        // continues.
                        Thread.Sleep(TASK_DELAY_AFTER_RECEIVING_DATA_MS);

                        _portReadFailedCounter = 0;
                    }
                    else
                    {
                        // Workaround for Kingston USB reader

                        if (timeDiffMs < PORT_READ_FAILED_THRESHOLD_MS)
                        {
                            Application.Logger.LocalDebug(TAG, "ReadDataFromDevice", "[" + _deviceSerialNumber + "] Read time lower than threshold. Counter = " + _portReadFailedCounter.ToString() + ", TimeDiff = " + timeDiffMs.ToString());
                            // Counter values 0 and 1 only count up; the third consecutive fast
                            // empty read finds 2 >= 3 - 1 and stops the interactor.
                            if (_portReadFailedCounter >= PORT_READ_FAILED_MAX_COUNT - 1)
                            {
                                Application.Logger.LocalDebug(TAG, "ReadDataFromDevice", "Max count reached. Stopping connection.");
                                // Stop closes the port and raises Stopped; returning releases the
                                // lock, and the thread then ends on the cancel flag.
                                Stop();
                                return;
                            }

                            _portReadFailedCounter++;
                        }
                        else
                        {
                            _portReadFailedCounter = 0;
                        }
                        // Any empty read ends this call; the thread sleeps 100 ms before calling
                        // again.
                        return;
                    }
                }
            }
        }

        // EVENT METHODS

        private void OnDataReceived(DataReceivedEventArgs e)
        {
            DataReceived?.Invoke(this, e);
        }

        private void OnUnhandledException(UnhandledExceptionEventArgs e)
        {
            UnhandledException?.Invoke(this, e);
        }

        private void OnStopped(EventArgs e)
        {
            // Called from a task started by Stop, so subscribers run off the thread that stopped
            // the interactor.
            Application.Logger.LocalDebug(TAG, "OnStopped", "");
            Stopped?.Invoke(this, e);
        }
    }

    // EVENT ARGS

    public class DataReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Holds only the bytes actually read, sized to the read count rather than to the buffer.
        /// </summary>
        public byte[] Data { get; private set; }

        public DataReceivedEventArgs(byte[] data)
        {
            Data = data;
        }
    }


    // EXCEPTIONS

    public class FailedToOpenDeviceException : Exception
    {
        /// <summary>
        /// Thrown by OpenPort when the USB manager returns no connection.
        /// </summary>
        public FailedToOpenDeviceException() : base() { }
    }
}
