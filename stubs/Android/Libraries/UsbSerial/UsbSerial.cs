// Stand-in for usb-serial-for-android (the Hoho.Android.UsbSerial binding): the driver probe and the serial port of
// a CP21xx bridge. The port opens, takes its parameters and accepts writes; it receives no bytes (the station's
// card data reaches the app through the station SDK stand-in), so a read waits its timeout and returns 0. Once the
// device is detached, reads return 0 at once and writes fail, as on a phone.
using System;
using System.Collections.Generic;
using Android.Hardware.Usb;

namespace Hoho.Android.UsbSerial.Driver
{
    public interface IUsbSerialDriver
    {
        UsbDevice Device { get; }

        IList<IUsbSerialPort> Ports { get; }
    }

    public interface IUsbSerialPort
    {
        IUsbSerialDriver Driver { get; }

        void Open(UsbDeviceConnection connection);

        void SetParameters(int baudRate, int dataBits, StopBits stopBits, Parity parity);

        int Read(byte[] dest, int timeoutMillis);

        int Write(byte[] src, int timeoutMillis);

        void Close();
    }

    public enum StopBits
    {
        One = 1,
        Two = 2,
        OnePointFive = 3,
    }

    public enum Parity
    {
        None = 0,
        Odd = 1,
        Even = 2,
        Mark = 3,
        Space = 4,
    }

    public class ProbeTable : Java.Lang.Object
    {
        readonly Dictionary<(int, int), Type> _drivers = new Dictionary<(int, int), Type>();

        public ProbeTable AddProduct(int vendorId, int productId, Java.Lang.Class driverClass)
        {
            _drivers[(vendorId, productId)] = driverClass.Type;
            return this;
        }

        internal Type FindDriver(int vendorId, int productId) => _drivers.TryGetValue((vendorId, productId), out Type type) ? type : null;
    }

    public class UsbSerialProber : Java.Lang.Object
    {
        readonly ProbeTable _table;

        public UsbSerialProber(ProbeTable probeTable)
        {
            _table = probeTable;
        }

        /// <summary>A new table with the library's own drivers (here the generic CP210x bridge).</summary>
        public static ProbeTable DefaultProbeTable => new ProbeTable().AddProduct(0x10C4, 0xEA60, Java.Lang.Class.FromType(typeof(Cp21xxSerialDriver)));

        /// <summary>The driver for the device, or null when the table has none for it.</summary>
        public IUsbSerialDriver ProbeDevice(UsbDevice usbDevice)
        {
            Type type = _table.FindDriver(usbDevice.VendorId, usbDevice.ProductId);
            return type == null ? null : (IUsbSerialDriver)Activator.CreateInstance(type, usbDevice);
        }
    }

    public class Cp21xxSerialDriver : Java.Lang.Object, IUsbSerialDriver
    {
        public Cp21xxSerialDriver(UsbDevice device)
        {
            Device = device;
            Ports = new List<IUsbSerialPort> { new Cp21xxSerialPort(this) };
        }

        public UsbDevice Device { get; }

        public IList<IUsbSerialPort> Ports { get; }

        sealed class Cp21xxSerialPort : Java.Lang.Object, IUsbSerialPort
        {
            readonly object _gate = new object();
            UsbDeviceConnection _connection;

            internal Cp21xxSerialPort(IUsbSerialDriver driver)
            {
                Driver = driver;
            }

            public IUsbSerialDriver Driver { get; }

            public void Open(UsbDeviceConnection connection)
            {
                lock (_gate)
                {
                    if (_connection != null)
                        throw new Java.IO.IOException("Already open");
                    _connection = connection ?? throw new Java.IO.IOException("No connection");
                }
            }

            public void SetParameters(int baudRate, int dataBits, StopBits stopBits, Parity parity)
            {
                CheckOpen();
            }

            public int Read(byte[] dest, int timeoutMillis)
            {
                lock (_gate)
                {
                    CheckOpen();
                    if (!Driver.Device.Detached)
                        System.Threading.Monitor.Wait(_gate, timeoutMillis);
                    return 0;
                }
            }

            public int Write(byte[] src, int timeoutMillis)
            {
                CheckOpen();
                if (Driver.Device.Detached)
                    throw new Java.IO.IOException("Error writing " + src.Length + " bytes: device detached");
                return src.Length;
            }

            public void Close()
            {
                lock (_gate)
                {
                    CheckOpen();
                    _connection.Close();
                    _connection = null;
                    System.Threading.Monitor.PulseAll(_gate);
                }
            }

            void CheckOpen()
            {
                if (_connection == null)
                    throw new Java.IO.IOException("Port not open");
            }
        }
    }
}
