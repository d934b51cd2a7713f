/*
 * Finds bonded Bluetooth printers and talks to one of them over a serial-port-profile RFCOMM
 * socket. Static lookups filter the adapter's bonded devices by device class and name prefix and
 * wrap each match in an instance. Connect must run first: it creates the socket and, once per
 * instance, checks the printer by sending a fixed probe and comparing the reply. The socket is
 * opened on first use by ConnectSocket, which both Write and WriteDataAndGetResponse call, and the
 * status queries build on WriteDataAndGetResponse with short timeouts. Failures surface as
 * BluetoothException, PrintingException or PrinterNotSupportedException, while the status getters
 * turn any failure into false.
 */
using Android.Bluetooth;
using MiniReader.Application.Printing.ExtensionMethods;
using MiniReader.Helpers;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace MiniReader.Application.Printing
{
    internal class BluetoothPrinter
    {
        public const string TAG = nameof(BluetoothPrinter);

        private const DeviceClass IS_PRINTER_DEVICE_CLASS = DeviceClass.ImagingPrinter;
        private const string SPP_UUID = "00001101-0000-1000-8000-00805f9b34fb"; // Android device's SPP (serial port profile)  

        /// <summary>
        /// Created by Connect and kept until Disconnect; a non-null socket may still be unopened,
        /// which ConnectSocket checks.
        /// </summary>
        private BluetoothSocket _socket;
        /// <summary>
        /// Caches a passed probe for this instance so later Connect calls skip it; Disconnect does
        /// not reset it.
        /// </summary>
        private bool _printerIsSupported;

        public BluetoothDevice Device { get; private set; }
        /// <summary>
        /// Each access builds a new array, so a caller changing the bytes cannot affect later
        /// commands.
        /// </summary>
        public static byte[] CMD_GET_PRINTER_STATUS => new byte[] { 27, 86, 0, 16, 4, 1 }; // ESC v

        public static byte[] CMD_GET_OFFLINE_STATUS => new byte[] { 16, 4, 2 }; // DLE EOT n=2 
        public static byte[] CMD_GET_ERROR_STATUS => new byte[] { 16, 4, 3 }; // DLE EOT n=3
        public static byte[] CMD_GET_PAPER_STATUS => new byte[] { 16, 4, 4 }; // DLE EOT n=4


        private readonly byte[] SI_PRINTER_OEM_CHECK_COMMAND = new byte[] { 0x1F, 0x11, 0xA0, 0xB0 };
        private readonly byte[] SI_PRINTER_OEM_CHECK_RESPONSE = new byte[] { 0x53, 0x49, 0x2D, 0x31 };

        /// <summary>
        /// Accepted when only part of the reply arrives: unread bytes of the response buffer stay
        /// zero, so a reply cut after its first two bytes matches this.
        /// </summary>
        private readonly byte[] SI_PRINTER_OEM_CHECK_RESPONSE_PARTIAL = new byte[] { 0x53, 0x49, 0x00, 0x00 };
        private const string SI_PRINTER_NAME_STARTS_WITH_1 = "SPORTident Printer ";
        private const string SI_PRINTER_NAME_STARTS_WITH_2 = "SI Printer ";

        /// <summary>
        /// Timeouts in milliseconds for the reply read: the probe waits up to 3 s, status queries
        /// up to 250 ms.
        /// </summary>
        private const int OEM_CHECK_TIMEOUT = 3000;
        private const int STATUS_CHECK_TIMEOUT = 250;

        public BluetoothPrinter(BluetoothDevice device)
        {
            Device = device;           
        }

        /// <summary>
        /// Unlike GetBluetoothAdapter, reports a missing or disabled adapter as false instead of
        /// throwing.
        /// </summary>
        public static bool BluetoothAdapterIsEnabled
        {
            get
            {
                var adapter = BluetoothAdapter.DefaultAdapter;

                if (adapter == null)
                    return false;

                return adapter.IsEnabled;
            }
        }

        public string Label => Device.Name;

        private static BluetoothAdapter GetBluetoothAdapter()
        {
            BluetoothAdapter bluetoothAdapter = BluetoothAdapter.DefaultAdapter;

            if (bluetoothAdapter == null)
                throw new BluetoothException("No Bluetooth adapter found.");

            if (!bluetoothAdapter.IsEnabled)
                throw new BluetoothException("Bluetooth adapter is not enabled.");

            return bluetoothAdapter;
        }

        /// <summary>
        /// Throws BluetoothException through GetBluetoothAdapter; otherwise returns an empty array,
        /// not null, when no bonded device qualifies.
        /// </summary>
        public static BluetoothPrinter[] GetBluetoothPrinters()
        {
            var adapter = GetBluetoothAdapter();

            var printers = new List<BluetoothPrinter>();

            foreach (var bondedDevice in adapter.BondedDevices)
            {
                // A device counts only when its class is the imaging printer class and its name
                // also starts with one of the two prefixes.
                bool isPrinterDeviceClass = bondedDevice.BluetoothClass.DeviceClass == IS_PRINTER_DEVICE_CLASS;

                if (isPrinterDeviceClass)
                {
                    if (bondedDevice.Name.StartsWith(SI_PRINTER_NAME_STARTS_WITH_1) || bondedDevice.Name.StartsWith(SI_PRINTER_NAME_STARTS_WITH_2))
                    {
                        printers.Add(new BluetoothPrinter(bondedDevice));
                    }
                }
            }

            Logger.Info(TAG, nameof(GetBluetoothPrinters), "List of printers compiled.", new Dictionary<string, string>() { { "listOfPrinters", printers.ToString() } });

            if (printers.Count > 0)
            {
                Logger.Info(TAG, nameof(GetBluetoothPrinters), "First printer in list: " + printers[0].Label);
            }

            return printers.ToArray();
        }

        /// <summary>
        /// Compares addresses with ordinal, case-sensitive equality, so the address must match
        /// exactly; returns null when no listed printer has it.
        /// </summary>
        public static BluetoothPrinter GetBluetoothPrinterByAddress(string address)
        {
            var printers = GetBluetoothPrinters();

            foreach (var item in printers)
            {
                if (item.Device.Address.Equals(address))
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first printer in the order the adapter listed its bonded devices, or null
        /// when none qualifies.
        /// </summary>
        public static BluetoothPrinter GetDefaultBluetoothPrinter()
        {
            var printers = GetBluetoothPrinters();

            foreach (var item in printers)
            {
                if (item.Device.Name.StartsWith(SI_PRINTER_NAME_STARTS_WITH_1) || item.Device.Name.StartsWith(SI_PRINTER_NAME_STARTS_WITH_2))
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// True once a socket object exists, even before it is opened.
        /// </summary>
        public bool IsConnected => _socket != null;

        /// <summary>
        /// Returns false only when the socket cannot be created; a missing bond throws
        /// BluetoothException, a probe with no answer throws PrintingException, and two failed
        /// probes throw PrinterNotSupportedException with the socket left in place.
        /// </summary>
        public async Task<bool> Connect()
        {
            if (IsConnected)
                Disconnect();

            if (Device.BondState != Bond.Bonded)
                throw new BluetoothException("Not bonded with the device.");

            try
            {
                // Only creates the socket; it is opened later, on the first write, by
                // ConnectSocket.
                _socket = Device.CreateRfcommSocketToServiceRecord(Java.Util.UUID.FromString(SPP_UUID));
            }
            catch
            {
                Logger.Info(TAG, nameof(Connect), "CreateRfcommSocketToServiceRecord failed", new Dictionary<string, string>() { { "PrinterLabel", Device.Name } });
                _socket = null;

                return false;
            }

            // Do the OEM check on printer setup, unless we have a positive response already (because it takes time)
            if (!_printerIsSupported)
            {
                _printerIsSupported = await VerifyIfPrinterIsSupported();

                if (!_printerIsSupported)
                {
                    Logger.Info(TAG, nameof(Connect), "Verification failed", new Dictionary<string, string>() { { "printerLabel", Device.Name } });

                    // Check again, to be sure (e.g. TP76 from ex factory needs an additional first response)
                    _printerIsSupported = await VerifyIfPrinterIsSupported();

                    if (!_printerIsSupported)
                    {
                        throw new PrinterNotSupportedException("Printer is not supported.");
                    }

                    Logger.Info(TAG, nameof(Connect), "Second verification successful", new Dictionary<string, string>() { { "printerLabel", Device.Name } });
                }
            }

            return true;
        }

        /// <summary>
        /// A null socket throws inside the try and is caught, so calling this when not connected
        /// just leaves _socket null.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                _socket.Close();
                _socket.Dispose();
                _socket = null;
            }
            catch
            {
                _socket = null;
            }
        }

        /// <summary>
        /// Opens the socket if needed, writes the command, then waits up to timeout milliseconds
        /// for a single read. One read may return fewer than responseLength bytes, and the rest of
        /// the buffer stays zero. A timeout or I/O error becomes a PrintingException carrying only
        /// the message.
        /// </summary>
        public async Task<byte[]> WriteDataAndGetResponse(byte[] data, int responseLength, int timeout)
        {
            await ConnectSocket();
            byte[] responseBuffer = new byte[responseLength];

            try
            {
                await _socket.OutputStream.WriteAsync(data, 0, data.Length);
                var cts = new CancellationTokenSource();
                cts.CancelAfter(timeout);

                await _socket.InputStream.ReadAsync(responseBuffer, 0, responseBuffer.Length).WithCancellation(cts.Token);
            }
            catch (Exception e)
            {
                throw new PrintingException(e.Message);
            }

            return responseBuffer;
        }

        /// <summary>
        /// Sends the status request and reads one byte; any failure, including no reply within 250
        /// ms, reports the printer as offline.
        /// </summary>
        public async Task<bool> GetPrinterOnlineState()
        {
            try
            {
                var response = await WriteDataAndGetResponse(CMD_GET_PRINTER_STATUS, 1, STATUS_CHECK_TIMEOUT);

                // http://content.epson.de/fileadmin/content/files/RSD/downloads/escpos.pdf
                // Pg. 268
                //
                // Expected Result for an online printer would be 22(Decimal) = 00010110(Binary)
                //  0 fixed value
                //  0 fixed value
                //  0 pin 3 status high = online, low = error state (read right after power on)
                //  0 cover closed
                //  1 fixed value
                //  1 not using off-line key (which in this case should be stored as high)     
                //  1 fixed value
                //  0 fixed value  
                
                bool isOnline = !ByteHelper.GetBit(response[0], 3); // Pg.269 -Bit 3: bit has the inverted value.

                return isOnline;
            }

            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads one status byte and returns bit 5 as read by ByteHelper.GetBit; any failure
        /// returns false, the same answer as paper present.
        /// </summary>
        public async Task<bool> GetPrinterOutOfPaperState()
        {
            try
            {
                var response = await WriteDataAndGetResponse(CMD_GET_PAPER_STATUS, 1, STATUS_CHECK_TIMEOUT);

                // http://content.epson.de/fileadmin/content/files/RSD/downloads/escpos.pdf
                // Pg. 268
                return ByteHelper.GetBit(response[0], 5); // If online = high and out of Paper = high else  online = low and out of Paper = low
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// An empty segment, as PrintJob.AddPause produces, sends nothing and instead checks that
        /// the printer is online, throwing PrintingException if not; non-empty data is written as
        /// is.
        /// </summary>
        public async Task Write(byte[] data)
        {
            if (data.Length == 0)
            {
                var isOnline = await GetPrinterOnlineState();
                if (!isOnline)
                {
                    throw new PrintingException("Printer is not ready.");
                }

                return;
            }

            try
            {
                // Blocks the calling thread 30 ms before every non-empty write, spacing out
                // consecutive segments.
                System.Threading.Thread.Sleep(30);
                await ConnectSocket();
                await _socket.OutputStream.WriteAsync(data, 0, data.Length);
            }
            catch (Exception e)
            {
                throw new PrintingException(e.Message);
            }
        }            
        
        // Private 

        private async Task<bool> ConnectSocket()
        {
            // Connect must have created the socket first; otherwise this throws rather than
            // creating one.
            if (!IsConnected)
            {
                throw new PrintingException("Not connected to printer.");
            }

            // An already open socket is reused, so only the first write after Connect waits for
            // the connection.
            if (_socket.IsConnected)
            {
                return true;
            }

            try
            {
                await _socket.ConnectAsync();

                return true;
            }
            catch (Exception)
            {
                throw new PrintingException("Connection to printer failed.");
            }
        }

        /// <summary>
        /// Sends the probe and reads as many bytes as the expected reply; no answer within 3 s
        /// throws PrintingException. Returns true on a full match, or on the partial pattern when
        /// only the start of the reply arrived, for example two matching bytes followed by two
        /// unread zero bytes.
        /// </summary>
        public async Task<bool> VerifyIfPrinterIsSupported()
        {
            byte[] responseBuffer;

            try
            {
                responseBuffer = await WriteDataAndGetResponse(SI_PRINTER_OEM_CHECK_COMMAND, SI_PRINTER_OEM_CHECK_RESPONSE.Length, OEM_CHECK_TIMEOUT);
            }
            catch
            {
                throw new PrintingException("Connection failed. Please check if the device is switched on.");
            }

            bool isEqual = ByteArrayCompare(SI_PRINTER_OEM_CHECK_RESPONSE, responseBuffer);

            if (!isEqual)
            {
                // Printer was slow to answer - that's okay.
                isEqual = ByteArrayCompare(SI_PRINTER_OEM_CHECK_RESPONSE_PARTIAL, responseBuffer);

                if (isEqual)
                {
                    Logger.Info(TAG, nameof(VerifyIfPrinterIsSupported), "Partial response accepted", new Dictionary<string, string>() { { "printerLabel", Device.Name } });
                }
                else
                {
                    Logger.Info(TAG, nameof(VerifyIfPrinterIsSupported), "Invalid response received", new Dictionary<string, string>() { { "response", BitConverter.ToString(responseBuffer) }, { "printerLabel", Device.Name } });
                }
            }

            return isEqual;
        }

        /// <summary>
        /// Arrays of different length never match; otherwise every byte must be equal in order.
        /// </summary>
        private static bool ByteArrayCompare(byte[] a1, byte[] a2)
        {
            if (a1.Length != a2.Length)
                return false;

            for (int i = 0; i < a1.Length; i++)
            {
                if (a1[i] != a2[i])
                    return false;
            }

            return true;
        }
    }
}
