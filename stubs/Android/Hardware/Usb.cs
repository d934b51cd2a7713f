// Stand-in for Android (Xamarin.Android's Android.Hardware.Usb): the USB host service. It lists the devices the
// host attached (AndroidStub.UsbHost), grants access when the app asks (answering through the app's own
// PendingIntent, as the system's permission dialog does after the user taps OK) and opens granted devices.
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;

namespace Android.Hardware.Usb
{
    public class UsbManager : Java.Lang.Object
    {
        public const string ActionUsbDeviceAttached = "android.hardware.usb.action.USB_DEVICE_ATTACHED";
        public const string ActionUsbDeviceDetached = "android.hardware.usb.action.USB_DEVICE_DETACHED";
        public const string ExtraDevice = "device";
        public const string ExtraPermissionGranted = "permission";

        internal static readonly UsbManager Instance = new UsbManager();

        static readonly List<UsbDevice> _attached = new List<UsbDevice>();
        static readonly HashSet<UsbDevice> _permitted = new HashSet<UsbDevice>();

        UsbManager()
        {
        }

        /// <summary>The attached devices by device name.</summary>
        public IDictionary<string, UsbDevice> DeviceList
        {
            get
            {
                lock (_attached)
                    return _attached.ToDictionary(d => d.DeviceName);
            }
        }

        public bool HasPermission(UsbDevice device)
        {
            lock (_attached)
                return _permitted.Contains(device);
        }

        /// <summary>Grants access to an attached device and sends the app's intent with the device and the answer.</summary>
        public void RequestPermission(UsbDevice device, PendingIntent pendingIntent)
        {
            bool granted;
            lock (_attached)
            {
                granted = _attached.Contains(device);
                if (granted)
                    _permitted.Add(device);
            }
            var answer = new Intent(pendingIntent.Intent);
            answer.PutExtra(ExtraDevice, device);
            answer.PutExtra(ExtraPermissionGranted, granted);
            AndroidStub.Broadcasts.Send(answer);
        }

        /// <summary>A connection to a granted, attached device; null otherwise.</summary>
        public UsbDeviceConnection OpenDevice(UsbDevice device)
        {
            lock (_attached)
                return _attached.Contains(device) && _permitted.Contains(device) ? new UsbDeviceConnection(device) : null;
        }

        internal static void Attach(UsbDevice device)
        {
            lock (_attached)
                _attached.Add(device);
        }

        internal static List<UsbDevice> DetachAll()
        {
            lock (_attached)
            {
                var detached = new List<UsbDevice>(_attached);
                _attached.Clear();
                _permitted.Clear();
                foreach (UsbDevice device in detached)
                    device.Detached = true;
                return detached;
            }
        }
    }

    public class UsbDevice : Java.Lang.Object, IParcelable
    {
        internal UsbDevice(string deviceName, int vendorId, int productId, string productName, string serialNumber)
        {
            DeviceName = deviceName;
            VendorId = vendorId;
            ProductId = productId;
            ProductName = productName;
            SerialNumber = serialNumber;
        }

        public string DeviceName { get; }

        public int VendorId { get; }

        public int ProductId { get; }

        public string ProductName { get; }

        public string SerialNumber { get; }

        /// <summary>The station's bridge has one interface (the serial port).</summary>
        public int InterfaceCount => 1;

        internal volatile bool Detached;

        public override string ToString() => "UsbDevice[mName=" + DeviceName + ",mVendorId=" + VendorId + ",mProductId=" + ProductId + ",mSerialNumber=" + SerialNumber + "]";
    }

    public class UsbDeviceConnection : Java.Lang.Object
    {
        internal UsbDeviceConnection(UsbDevice device)
        {
            Device = device;
        }

        internal UsbDevice Device { get; }

        internal bool Closed { get; private set; }

        public void Close() => Closed = true;
    }
}
