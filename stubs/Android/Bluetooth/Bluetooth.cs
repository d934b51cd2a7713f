// Stand-in for Android (Xamarin.Android's Android.Bluetooth): the phone's adapter, on, with one bonded printer
// ("SI Printer 1", an imaging printer), and its RFCOMM socket. The socket's far end is the printer of
// AndroidStub.PrinterHost, which answers the queries it knows and keeps every byte it is sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using AndroidStub;

namespace Android.Bluetooth
{
    public class BluetoothAdapter : Java.Lang.Object
    {
        static readonly BluetoothAdapter _default = new BluetoothAdapter();

        readonly List<BluetoothDevice> _bonded = new List<BluetoothDevice> { new BluetoothDevice(PrinterHost.Name, PrinterHost.Address) };

        BluetoothAdapter()
        {
        }

        public static BluetoothAdapter DefaultAdapter => _default;

        /// <summary>
        /// Fixed to true in this stub; on Android this follows the adapter's actual on or off
        /// state.
        /// </summary>
        public bool IsEnabled => true;

        public ICollection<BluetoothDevice> BondedDevices => _bonded.FindAll(d => d.BondState == Bond.Bonded);
    }

    public class BluetoothDevice : Java.Lang.Object
    {
        internal BluetoothDevice(string name, string address)
        {
            Name = name;
            Address = address;
        }

        public string Name { get; }

        public string Address { get; }

        public Bond BondState { get; private set; } = Bond.Bonded;

        public BluetoothClass BluetoothClass { get; } = new BluetoothClass(DeviceClass.ImagingPrinter);

        /// <summary>False when the device is bonded already, as on Android.</summary>
        public bool CreateBond()
        {
            if (BondState == Bond.Bonded)
                return false;
            // In this stub, bonding finishes at once and no bond-state broadcast is sent; on
            // Android, CreateBond starts an asynchronous process that passes through Bonding, and
            // the outcome arrives later by broadcast.
            BondState = Bond.Bonded;
            return true;
        }

        public BluetoothSocket CreateRfcommSocketToServiceRecord(Java.Util.UUID uuid) => new BluetoothSocket(this, uuid);

        public override string ToString() => Address;
    }

    public class BluetoothClass : Java.Lang.Object
    {
        internal BluetoothClass(DeviceClass deviceClass)
        {
            DeviceClass = deviceClass;
        }

        public DeviceClass DeviceClass { get; }
    }

    public enum DeviceClass
    {
        ImagingPrinter = 0x0680,
    }

    public enum Bond
    {
        None = 10,
        Bonding = 11,
        Bonded = 12,
    }

    public class BluetoothSocket : Java.Lang.Object
    {
        /// <summary>The serial port profile, the one service the printer offers.</summary>
        static readonly Guid SerialPortService = Guid.Parse("00001101-0000-1000-8000-00805f9b34fb");

        readonly Java.Util.UUID _uuid;
        PrinterConnection _connection;
        bool _closed;

        internal BluetoothSocket(BluetoothDevice device, Java.Util.UUID uuid)
        {
            RemoteDevice = device;
            _uuid = uuid;
            InputStream = new SocketStream(this, true);
            OutputStream = new SocketStream(this, false);
        }

        public BluetoothDevice RemoteDevice { get; }

        public bool IsConnected => _connection != null && !_closed;

        public Stream InputStream { get; }

        public Stream OutputStream { get; }

        public void Connect()
        {
            if (_closed)
                throw new Java.IO.IOException("socket closed");
            if (_uuid.Value != SerialPortService)
                throw new Java.IO.IOException("read failed, socket might closed or timeout, read ret: -1");
            _connection = _connection ?? PrinterHost.Open();
        }

        public Task ConnectAsync() => Task.Run(Connect);

        public void Close()
        {
            _closed = true;
            _connection?.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
            base.Dispose(disposing);
        }

        PrinterConnection Connection => IsConnected ? _connection : throw new Java.IO.IOException(_closed ? "socket closed" : "socket not connected");

        /// <summary>One direction of the socket: reads wait for the printer's answers, writes go to the printer.</summary>
        sealed class SocketStream : Stream
        {
            readonly BluetoothSocket _socket;
            readonly bool _input;

            internal SocketStream(BluetoothSocket socket, bool input)
            {
                _socket = socket;
                _input = input;
            }

            public override bool CanRead => _input;
            public override bool CanWrite => !_input;
            public override bool CanSeek => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

            public override int Read(byte[] buffer, int offset, int count)
                => _input ? _socket.Connection.Read(buffer, offset, count) : throw new NotSupportedException();

            public override void Write(byte[] buffer, int offset, int count)
            {
                if (_input)
                    throw new NotSupportedException();
                _socket.Connection.Receive(buffer, offset, count);
            }

            public override void Flush()
            {
            }

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}
