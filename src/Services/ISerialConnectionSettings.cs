/*
 * Serial port settings: the read wait in milliseconds, buffer size, baud rate, data bits, and the
 * USB serial driver's parity and stop bits.
 */
using Hoho.Android.UsbSerial.Driver;

namespace MiniReader.Services {
    public interface ISerialConnectionSettings {
        int ReadWaitMs { get; set; }
        int BufferSize { get; set; }
        int BaudRate { get; set; }
        int DataBits { get; set; }
        Parity Parity { get; set; }
        StopBits StopBits { get; set; }
    }
}
