/*
 * A USB device, described by name, vendor id, product id and the serial driver type to use.
 */
using System;

namespace MiniReader.Services {
    public interface IDevicePropertySet {
        string Name { get; }
        int VendorId { get; }
        int ProductId { get; }
        Type UsbSerialDriver { get; }
    }
}
