// Stand-in for plugging the station into the phone's USB port: attach lists the station (VID 0x10C4, PID 0x800A)
// and sends USB_DEVICE_ATTACHED to the activity whose intent filter asks for it; detach removes it and broadcasts
// USB_DEVICE_DETACHED to the registered receivers. The station's behaviour is the SDK stand-in's simulated station.
using System.Linq;
using Android.Content;
using Android.Hardware.Usb;

namespace AndroidStub
{
    public static class UsbHost
    {
        public const int StationVendorId = 0x10C4;
        public const int StationProductId = 0x800A;

        static int _deviceNumber = 1;

        /// <summary>Whether a station is plugged in.</summary>
        public static bool Attached => UsbManager.Instance.DeviceList.Count > 0;

        /// <summary>
        /// Plugs the station in: each plug gets the next device path on bus 1, as Linux numbers them. The serial
        /// number is the station's (the host passes the simulated station's). A plugged station stays as it is.
        /// </summary>
        public static UsbDevice Attach(string serialNumber)
        {
            if (Attached)
                return UsbManager.Instance.DeviceList.Values.First();
            var device = new UsbDevice("/dev/bus/usb/001/" + (++_deviceNumber).ToString("000"), StationVendorId, StationProductId,
                "USB to UART Bridge Controller", serialNumber);
            UsbManager.Attach(device);
            var intent = new Intent(UsbManager.ActionUsbDeviceAttached);
            intent.PutExtra(UsbManager.ExtraDevice, device);
            intent.AddFlags(ActivityFlags.NewTask);
            ActivityManager.Send(intent);
            return device;
        }

        /// <summary>Unplugs the station: access to it ends and the detach broadcast goes out.</summary>
        public static void Detach()
        {
            foreach (UsbDevice device in UsbManager.DetachAll())
            {
                var intent = new Intent(UsbManager.ActionUsbDeviceDetached);
                intent.PutExtra(UsbManager.ExtraDevice, device);
                Broadcasts.Send(intent);
            }
        }
    }
}
