/*
 * Tracks which supported USB serial devices are attached and finds serial ports for them. Two
 * property sets identify supported devices by vendor and product ID and name their driver type.
 * DefaultSerialConnectionSettings holds serial defaults. Initialize must run before
 * UpdateDevicesList, because listing attached devices gets the USB manager through BaseContext.
 * UpdateDevicesList brings the private device list in line with the system, and SportidentDevices
 * hands out a copy of it. TryToGetPortForDevice probes a driver using the default probe table
 * extended with the supported IDs. Two devices count as the same when both serial number and
 * device name match.
 */
using Android.Content;
using Android.Hardware.Usb;
using Hoho.Android.UsbSerial.Driver;
using MiniReader.Application;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiniReader.Services;

// class used for all China cheap interfaces
public class GenericCp2102PropertySet : IDevicePropertySet
{
    public string Name { get; } = "Serial adapter";
    /// <summary>
    /// Both property sets use vendor ID 0x10c4 and differ only in product ID.
    /// </summary>
    public int VendorId { get; } = 0x10c4;
    public int ProductId { get; } = 0xea60;
    public Type UsbSerialDriver { get; } = typeof(Cp21xxSerialDriver);
}

public class SportidentPropertySet : IDevicePropertySet
{
    public string Name { get; } = "SPORTident device";
    public int VendorId { get; } = 0x10c4;
    public int ProductId { get; } = 0x800a;
    public Type UsbSerialDriver { get; } = typeof(Cp21xxSerialDriver);
}

public class DefaultSerialConnectionSettings : ISerialConnectionSettings
{
    public int ReadWaitMs { get; set; } = 400;
    public int BufferSize { get; set; } = 4096;
    public int BaudRate { get; set; } = 38400;
    public int DataBits { get; set; } = 8;
    public StopBits StopBits { get; set; } = StopBits.One;
    public Parity Parity { get; set; } = Hoho.Android.UsbSerial.Driver.Parity.None;
}

internal static class DeviceManager
{
    public static Context BaseContext { get; private set; }

    private const string TAG = "DeviceManager";

    /// <summary>
    /// Each entry works as a filter in IsSupportedDevice and is also added to the probe table in
    /// FindDriverForDevice, so adding a type here enables both.
    /// </summary>
    public static readonly IDevicePropertySet[] _supportedDevices = new IDevicePropertySet[]
    {
        // SPORTident
        new SportidentPropertySet(),
        // cheap China interfaces
        new GenericCp2102PropertySet()
    };

    /// <summary>
    /// BaseContext is used without a null check when attached devices are listed, so this call must
    /// come first.
    /// </summary>
    public static void Initialize(Context baseContext)
    {
        BaseContext = baseContext;
    }

    public static string GetProductName(UsbDevice usbDevice)
    {
        // Any exception while reading the name is logged and replaced by the placeholder
        // "<failed>".
        try
        {
            return usbDevice.ProductName;
        }
        catch (Exception e)
        {
            Logger.Warn(TAG, nameof(GetProductName), $"{e.GetType()}: {e.Message}");
            return "<failed>";
        }
    }

    public static string GetSerialNumber(UsbDevice usbDevice)
    {
        // On failure the result is an empty string, which UpdateDevicesList treats as the mark of
        // an invalid device.
        try
        {
            return usbDevice.SerialNumber;
        }
        catch (Exception e)
        {
            Logger.Warn(TAG, nameof(GetSerialNumber), $"{e.GetType()}: {e.Message}");
            return string.Empty;
        }
    }

    /// <summary>
    /// checks which supported devices are currently connected and updates the list accordingly
    /// </summary>
    public static void UpdateDevicesList()
    {
        var usbDevices = GetAttachedSportidentDevices();

        // The loop iterates over a snapshot because it removes entries from _devicesList.
        var devicesToRemove = _devicesList.ToArray();

        // remove devices which are no longer attached
        foreach (var usbDevice in devicesToRemove)
        {
            try
            {
                if (!CheckIfIdenticalDeviceIsInList(usbDevice, usbDevices))
                {
                    _devicesList.Remove(usbDevice);
                    Logger.LocalDebug(TAG, nameof(UpdateDevicesList), "Device removed.");
                }
            }
            catch
            {
                Logger.Warn(TAG, nameof(UpdateDevicesList), "Failed CheckIfIdenticalDeviceIsInList");
                // If the comparison throws, the device is removed only when its serial number
                // cannot be read; otherwise it stays listed.
                if (string.Empty == GetSerialNumber(usbDevice)) // remove invalid devices as well
                {
                    _devicesList.Remove(usbDevice);
                    Logger.LocalDebug(TAG, nameof(UpdateDevicesList), "Device removed.");
                }
            }
        }

        // add devices
        foreach (var addDevice in usbDevices)
        {
            try
            {
                if (!CheckIfIdenticalDeviceIsInList(addDevice, _devicesList))
                {
                    // Additions stop at AppManager.MaximumNumberOfAcceptedUsbDevices; e.g. with a
                    // limit of 2 and two devices listed, a third is logged and ignored, and it is
                    // only taken on a later call after one is removed.
                    if (_devicesList.Count < AppManager.MaximumNumberOfAcceptedUsbDevices)
                    {
                        _devicesList.Add(addDevice);
                        Logger.LocalDebug(TAG, nameof(UpdateDevicesList), "Device added: " + GetSerialNumber(addDevice));
                    }
                    else
                    {
                        Logger.LocalDebug(TAG, nameof(UpdateDevicesList), "Maximum number of devices exceeded. Device ignored: " + GetSerialNumber(addDevice));
                    }
                }
            }
            catch
            {
                Logger.Warn(TAG, nameof(UpdateDevicesList), "Failed CheckIfIdenticalDeviceIsInList");
            }
        }

        Logger.LocalDebug(TAG, nameof(UpdateDevicesList), $"Number of devices: {_devicesList.Count}");
    }

    /// <summary>
    /// Returns a copy, so callers cannot change the list, and a later update does not alter an
    /// array already handed out.
    /// </summary>
    public static UsbDevice[] SportidentDevices => _devicesList.ToArray();

    /// <summary>
    /// Compares against the list from the last UpdateDevicesList, not the live USB state; any
    /// exception gives false.
    /// </summary>
    public static bool CheckIfDeviceIsStillAttached(UsbDevice device)
    {
        try
        {
            return CheckIfIdenticalDeviceIsInList(device, _devicesList);
        }
        catch (Exception e)
        {
            Logger.Warn(TAG, nameof(CheckIfDeviceIsStillAttached), $"{e.GetType()}: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// checks if device is one of the supported devices.
    /// </summary>
    public static bool IsSupportedDevice(UsbDevice device)
    {
        if (null == device)
        {
            return false;
        }

        foreach (var property in _supportedDevices)
        {
            if (device.VendorId == property.VendorId &&
                device.ProductId == property.ProductId)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// For a given device, try to access its port. The first port of the device's driver is returned.
    /// </summary>
    public static IUsbSerialPort TryToGetPortForDevice(UsbDevice device)
    {
        try
        {
            IUsbSerialDriver driver = FindDriverForDevice(device);
            if (null == driver)
            {
                return null;
            }

            // First throws when the driver has no ports; the catch below turns that, a missing
            // driver and any other failure into null.
            return driver.Ports.First();
        }
        catch (Exception e)
        {
            Logger.Warn(TAG, "TryToGetPortForDevice", e);
            return null;
        }
    }

    /// <summary>
    /// Vendor and product IDs are not compared, and a null argument throws, which the callers
    /// catch.
    /// </summary>
    public static bool CheckIfIdentical(UsbDevice device1, UsbDevice device2)
    {
        return device1.SerialNumber == device2.SerialNumber &&
               device1.DeviceName == device2.DeviceName;
    }

    #region private

    private static List<UsbDevice> _devicesList = new();

    /// <summary>
    /// gets all USB devices which are attached to phone
    /// </summary>
    private static List<UsbDevice> GetAttachedDevices()
    {
        // The "as" cast yields null if the service is not a UsbManager, and that case gives an
        // empty list.
        var usbManager = BaseContext.GetSystemService("usb") as UsbManager;

        if (null != usbManager)
        {
            try
            {
                // An exception while reading the device list also gives an empty list, so a
                // failure looks like no devices attached.
                var systemUsbDevices = usbManager.DeviceList;

                return systemUsbDevices.Values.ToList();
            }
            catch
            {
                //nothing
            }
        }

        return new List<UsbDevice>();
    }

    private static List<UsbDevice> GetAttachedSportidentDevices()
    {
        var returnValue = new List<UsbDevice>();
        var usbDevices = GetAttachedDevices();

        foreach (var device in usbDevices)
        {
            if (IsSupportedDevice(device))
            {
                returnValue.Add(device);
            }
            else
            {
                Logger.LocalDebug(TAG, nameof(GetAttachedSportidentDevices), "Serial number: " + GetSerialNumber(device) + ". Ignored. Device is not supported.");
            }
        }

        return returnValue;
    }

    private static IUsbSerialDriver FindDriverForDevice(UsbDevice usbDevice)
    {
        if (null == usbDevice)
        {
            return null;
        }

        // based on this approach: https://github.com/mik3y/usb-serial-for-android/issues/362
        ProbeTable customTable = UsbSerialProber.DefaultProbeTable;

        foreach (var item in _supportedDevices)
        {
            customTable.AddProduct(item.VendorId, item.ProductId, Java.Lang.Class.FromType(item.UsbSerialDriver));
        }

        // The prober is disposed when the method returns, while the probed driver is returned to
        // the caller.
        using var prober = new UsbSerialProber(customTable);

        return prober.ProbeDevice(usbDevice);
    }

    /// <summary>
    /// Scans the list linearly, and exceptions from CheckIfIdentical reach the callers, which catch
    /// them.
    /// </summary>
    private static bool CheckIfIdenticalDeviceIsInList(UsbDevice device, List<UsbDevice> list)
    {
        // check if identical device is already in the list
        foreach (var item in list)
        {
            if (CheckIfIdentical(item, device))
            {
                return true;
            }
        }

        return false;
    }

    #endregion private
}
