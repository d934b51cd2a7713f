/*
 * Raised by the printer class when no Bluetooth adapter exists, the adapter is disabled, or the
 * device is not bonded.
 */
using System;

namespace MiniReader.Application.Printing
{
    public class BluetoothException : Exception
    {
        public BluetoothException()
            : base()
        {
        }

        public BluetoothException(string message)
            : base(message)
        {
        }

        public BluetoothException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
