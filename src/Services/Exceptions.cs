/*
 * Exceptions for denied permission and missing port from ConnectDevice, and
 * DeviceNotReadyException from OpenCommunication when no interactor port is open.
 */
using System;

namespace MiniReader.Services
{
    public class AccessToDeviceDeniedException : Exception
    {
        public AccessToDeviceDeniedException() : base() { }
    }

    public class FailedToGetPortForDeviceException : Exception
    {
        public FailedToGetPortForDeviceException() : base() { }
    }

    public class DeviceNotReadyException : Exception
    {
        public DeviceNotReadyException() : base() { }
    }
}
