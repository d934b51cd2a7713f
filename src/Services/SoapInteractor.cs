/*
 * Builds SOAP requests for the stamp server as plain strings, sends them by HTTP POST and wraps
 * the outcome in a SoapInteractorResponse. Each public call assembles an envelope with
 * HeaderBuilder (API key) and FunctionBuilder (operation name and one parameter). It then encodes
 * the text as UTF-8, optionally gzips it, and hands the bytes to UploadBytes, whose request
 * targets the staging or production URL chosen from app settings. Failures inside UploadBytes are
 * returned rather than thrown, and every response carries the exact request bytes so
 * RetryRequestBytes can resend them unchanged. Whether the server accepted the operation is
 * decided later by SoapInteractorResponse, not here.
 */
using MiniReader.Application;
using MiniReader.Helpers;
using SPORTident;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Text;

namespace MiniReader.Services
{
    /// <summary>
    /// Class that takes care of Soap 
    /// </summary>
    public class SoapInteractor
    {
        /// <summary>
        /// Environment containing the server
        ///</summary>
        private const string ENV_SI = "https://www.stamps-center.example:8453/stamps/soap";
        /// <summary>
        /// Environment containing the header contents
        ///</summary>
        private const string ENV_SOAPENV = "http://schemas.xmlsoap.org/soap/envelope/";
        ///<summary> 
        /// Environment for time stamps
        ///</summary>
        private const string ENV_NS2 = "http://schemas.xmlsoap.org/ws/2002/07/utility";

        /// <summary>
        /// Use Soap function
        /// </summary>
        private const string SELECT_STAMPS_COUNT = "SelectStampsCount";
        /// <summary>
        /// Use Soap function
        /// </summary>
        private const string SELECT_EVENT_NAME_BY_ID = "SelectEventNameById";
        /// <summary>
        /// Use Soap function
        /// </summary>
        private const string INSERT_STAMP_LIST = "InsertStampList";


        /// <summary>
        /// in milliseconds
        /// </summary>
        public const int DEFAULT_TIMEOUT_MS = 5000;

        public const string TAG = "SoapInteractor";

        public void Initialize()
        {

        }

        public void Dispose()
        {
            
        }

        public SoapInteractor()
        {
            // ServicePointManager is static, so this callback applies to every HttpWebRequest in
            // the process, not just this class; it accepts a certificate only when no SSL policy
            // error was reported.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => errors == SslPolicyErrors.None;
        }

        private string _serverUrlStaging = "https://staging.stamps-center.example/stamps/soap";

        private string _serverUrlProduction = "https://stamps-center.example/stamps/soap";

        /// <summary>
        /// Sends properties.EventId as the single parameter, never compressed; the reply is
        /// returned unparsed, and callers read it through the response's Soap properties.
        /// </summary>
        public SoapInteractorResponse GetEventName(SoapProperties properties, int timeoutMs = DEFAULT_TIMEOUT_MS)
        {
            var request = FunctionBuilder(HeaderBuilder(properties.ApiKey), SELECT_EVENT_NAME_BY_ID, properties.EventId);

            var bRequest = Encoding.UTF8.GetBytes(request);
            SoapInteractorResponse response = UploadBytes(bRequest, timeoutMs, false);

            return response;
        }

        /// <summary>
        /// Same request shape as GetEventName but with the stamps-count operation; the count lives
        /// inside the returned XML.
        /// </summary>
        public SoapInteractorResponse GetStampsCountInEvent(SoapProperties properties, int timeoutMs = DEFAULT_TIMEOUT_MS)
        {
            var request = FunctionBuilder(HeaderBuilder(properties.ApiKey), SELECT_STAMPS_COUNT, properties.EventId);

            var bRequest = Encoding.UTF8.GetBytes(request);
            SoapInteractorResponse response = UploadBytes(bRequest, timeoutMs, false);

            return response;
        }

        /// <summary>
        /// Flattens the cards into one punch list and uploads it in a single request. Per card the
        /// order is clear reserve, clear, check, start reserve, start, control punches in list
        /// order, finish reserve, finish, and any punch reported as missing or empty is skipped. A
        /// card with only start and finish punches thus contributes two stamps, and an empty card
        /// list still sends a request with no items.
        /// </summary>
        public SoapInteractorResponse UploadCardListDirect(List<SportidentCard> cardList, SoapInteractor.SoapProperties properties, int timeoutMs, bool compression)
        {
            List<CardPunchData> punches = new List<CardPunchData>();
            foreach (var card in cardList)
            {
                if (!card.ClearPunchReserve.IsMissingOrEmpty)
                {
                    punches.Add(card.ClearPunchReserve);
                }
                if (!card.ClearPunch.IsMissingOrEmpty)
                {
                    punches.Add(card.ClearPunch);
                }
                if (!card.CheckPunch.IsMissingOrEmpty)
                {
                    punches.Add(card.CheckPunch);
                }
                if (!card.StartPunchReserve.IsMissingOrEmpty)
                {
                    punches.Add(card.StartPunchReserve);
                }
                if (!card.StartPunch.IsMissingOrEmpty)
                {
                    punches.Add(card.StartPunch);
                }
                if (card.ControlPunchList.Count >= 1)
                {
                    foreach (var controlPunchData in card.ControlPunchList)
                    {
                        if (!controlPunchData.IsMissingOrEmpty)
                        {
                            punches.Add(controlPunchData);
                        }
                    }
                }
                if (!card.FinishPunchReserve.IsMissingOrEmpty)
                {
                    punches.Add(card.FinishPunchReserve);
                }
                if (!card.FinishPunch.IsMissingOrEmpty)
                {
                    punches.Add(card.FinishPunch);
                }
            }
            return UploadPunchListDirect(punches, properties, timeoutMs, compression);
        }

        public SoapInteractorResponse UploadPunchListDirect(List<CardPunchData> punchList, SoapInteractor.SoapProperties properties, int timeoutMs, bool compression)
        {
            string eventId = properties.EventId;

            // The stamp list markup is passed as param0 and inserted verbatim, so it becomes the
            // nested content of the parameter element.
            var request = FunctionBuilder(HeaderBuilder(properties.ApiKey), INSERT_STAMP_LIST, StampListBuilder(punchList, eventId));

            var bRequest = Encoding.UTF8.GetBytes(request);
            // When compressing, the gzipped bytes are both sent and stored in the response, and
            // UploadBytes sets the Content-Encoding header from the same flag.
            var bRequestGzip = compression ? Compress(bRequest) : bRequest;

            SoapInteractorResponse response = UploadBytes(bRequestGzip, timeoutMs, compression);

            return response;
        }

        // Method for the retry.
        public SoapInteractorResponse RetryRequestBytes(byte[] requestB, int timeoutMs, bool compression)
        {
            // The flag only controls the Content-Encoding header, so it must match whether
            // requestB, typically a previous response's RequestBytes, is already gzipped.
            var response = UploadBytes(requestB, timeoutMs, compression);
            return response;
        }


        /// <summary>
        /// Sends bRequest as the body of a POST and returns the reply when the helper accepts it as
        /// XML. Timeouts, HTTP error statuses and other WebExceptions, plus any other exception,
        /// are caught and turned into a failed response that holds the error text.
        /// </summary>
        private SoapInteractorResponse UploadBytes(byte[] bRequest, int timeoutMs, bool isGzipped)
        {
            try
            {
                HttpWebRequest request = CreateWebRequest(bRequest.Length, isGzipped);

                // Timeout applies to GetRequestStream and GetResponse; when it expires a
                // WebException is thrown and caught below.
                request.Timeout = timeoutMs;

                if (!request.GetRequestStream().CanWrite)
                {
                    Logger.Debug(TAG, "UploadBytes", "Could not open request stream.");
                    return new SoapInteractorResponse("Could not open request stream.", false, bRequest);
                }

                using (var requestStream = request.GetRequestStream())
                {
                    // The body must be exactly ContentLength bytes, which CreateWebRequest set
                    // from this same array's length.
                    requestStream.Write(bRequest, 0, bRequest.Length);
                    requestStream.Close();

                    // Timing measurement
                    DateTime before = DateTime.Now;
                    // Only the wait for GetResponse is timed. The logged value raises ms/100 to
                    // 5/9, rounds, raises that to 1.8, rounds again and scales by 100, so it is
                    // always a multiple of 100. For 900 ms: 9^(5/9) is about 3.39, giving 3, and
                    // 3^1.8 is about 7.22, giving 700 ms.
                    Stream res = request.GetResponse().GetResponseStream();
                    DateTime after = DateTime.Now;

                    if (AppManager.Settings.DebuggingEnabled)
                    {
                        var timeResponse = (after - before).TotalMilliseconds;
                        // adjust to android cache response: e.g. real 1300ms => android 1250ms
                        double timeResponseAdjusted = Math.Round(Math.Pow(Math.Round(Math.Pow(timeResponse / 100, 0.5555555555555556)), 1.8)) * 100;

                        Logger.Info(TAG, "UploadBytes", $"[time measurement](request.GetResponse()){timeResponseAdjusted}ms");
                    }

                    string xmlResponse = new StreamReader(res).ReadToEnd();

                    // Success here only means the reply passed the XML check; server error codes
                    // inside it are evaluated by SoapInteractorResponse.
                    if (StringHelper.VerifyStringForXml(xmlResponse))
                    {
                        Logger.Debug(TAG, "UploadBytes", "Successfully uploaded.");
                        return new SoapInteractorResponse(xmlResponse, true, bRequest);
                    }
                    else
                    {
                        Logger.Debug(TAG, "UploadBytes", "Invalid XML response.");
                        return new SoapInteractorResponse("Invalid XML response.", false, bRequest);
                    }
                }

            }
            catch (WebException e)
            {
                Logger.Warn(TAG, "UploadBytes", e.GetType() + ": " + e.Message);

                string internalErrorMessage = e.Message + " " + e.Response;
                Logger.Info(TAG, nameof(SoapInteractorResponse), "[Collect Network Errors](System.Net.WebException)(" + internalErrorMessage + ")");
                return new SoapInteractorResponse(internalErrorMessage, false, bRequest);
            }
            catch (Exception e)
            {
                Logger.Warn(TAG, "UploadBytes", e);
                string internalErrorMessage = e.Message;
                Logger.Info(TAG, nameof(SoapInteractorResponse), "[Collect Network Errors](System.Exception)(" + internalErrorMessage + ")");
                return new SoapInteractorResponse(internalErrorMessage, false, bRequest);
            }
        }


        /// <summary>
        /// Creates a POST request for one upload; lengthX must be the exact body length in bytes,
        /// which for compressed uploads is the gzipped length.
        /// </summary>
        private HttpWebRequest CreateWebRequest(int lengthX, bool addHeaderForCompressedData)
        {
            // The setting is read on every request, so switching environments affects the next
            // call without recreating this object.
            string baseUrl = Application.AppManager.Settings.UseStagingEnvironmentForSoap ? _serverUrlStaging : _serverUrlProduction;
            HttpWebRequest setupRequest = (HttpWebRequest)System.Net.WebRequest.Create(baseUrl);
            setupRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            if (addHeaderForCompressedData)
            {
                setupRequest.Headers.Add(HttpRequestHeader.ContentEncoding, "gzip");
            }

            // WebHeaderCollection.Add with a single string splits it at the colon, so this adds a
            // header named SOAP with the value Action.
            setupRequest.Headers.Add("SOAP:Action");

            setupRequest.ContentType = "text/xml;charset=\"utf-8\"";
            setupRequest.Accept = "text/xml";
            setupRequest.Method = "POST";
            setupRequest.ContentLength = lengthX;

            return setupRequest;
        }

        /// <summary>
        /// Appends the body to the header text and closes the envelope that HeaderBuilder leaves
        /// open, so both must be used together. param0 is inserted verbatim between single spaces,
        /// so it must already be valid XML content.
        /// </summary>
        private static string FunctionBuilder(string header, string function, string param0)
        {
            StringBuilder requestStringB = new StringBuilder();
            requestStringB.Append(header);
            requestStringB.Append("<SOAP-ENV:Body> ");
            requestStringB.Append("<si:" + function + "Request> ");
            requestStringB.Append("<si:param0> " + param0 + " </si:param0> ");
            requestStringB.Append("</si:" + function + "Request> ");
            requestStringB.Append("</SOAP-ENV:Body> ");
            requestStringB.Append("</SOAP-ENV:Envelope>");
            return requestStringB.ToString();
        }


        /// <summary>
        /// Starts with the xml declaration, declares the SOAP-ENV, si and ns2 prefixes used by the
        /// body, and puts the API key, inserted verbatim, in the header. The Envelope element stays
        /// open for FunctionBuilder to close.
        /// </summary>
        private static string HeaderBuilder(string apiKey)
        {
            StringBuilder headerB = new StringBuilder();
            // message start
            headerB.Append("<?xml version='1.0' encoding='UTF-8'?>");
            // special header content with user specs
            headerB.Append("<SOAP-ENV:Envelope xmlns:SOAP-ENV='http://schemas.xmlsoap.org/soap/envelope/'");
            headerB.Append(" xmlns:si='https://www.stamps-center.example:8453/stamps/soap'");
            headerB.Append(" xmlns:ns2='http://schemas.xmlsoap.org/ws/2002/07/utility'>");
            // message
            headerB.Append("<SOAP-ENV:Header>");
            headerB.Append("<ns2:SI_Verification><apikey>" + apiKey + "</apikey></ns2:SI_Verification>");
            headerB.Append("</SOAP-ENV:Header>");
            return headerB.ToString();
        }

        /// <summary>
        /// Renders one punch as the field sequence the insert operation takes. Times are formatted
        /// to whole seconds, so milliseconds travel separately: a punch at .250 past a second loses
        /// that fraction in stamp_punch_datetime and sends 250 in stamp_punch_ms. A missing TimeSI
        /// is sent as 0, OperatingMode, Source and DayOfWeek are cast to uint and sent as numbers,
        /// and id_stamp and last_modification are left empty.
        /// </summary>
        private static string StampBuilder(CardPunchData punch, string eventId)
        {
            var stampB = new StringBuilder();
            var punchTime = string.Format("{0:yyyy-MM-dd HH:mm:ss}", punch.PunchDateTime);
            var readTime = string.Format("{0:yyyy-MM-dd HH:mm:ss}", punch.ReadoutDateTime);
            var rawDatetime = (punch.TimeSI.IsMissingOrEmpty ? 0 : punch.TimeSI.Value).ToString();

            stampB.Append("<si:id_stamp/>");
            stampB.Append("<si:id_event>" + eventId + "</si:id_event>");
            stampB.Append("<si:stamp_card_id>" + punch.SiidValue.ToString() + "</si:stamp_card_id>");
            stampB.Append("<si:stamp_control_code>" + punch.CodeNumber.ToString() + "</si:stamp_control_code>");
            stampB.Append("<si:stamp_control_mode>" + ((uint)punch.OperatingMode).ToString() + "</si:stamp_control_mode>");
            stampB.Append("<si:stamp_station_serial>" + punch.StationSerial.ToString() + "</si:stamp_station_serial>");
            stampB.Append("<si:stamp_pointer>" + punch.MemoryPointer.ToString() + "</si:stamp_pointer>");
            stampB.Append("<si:stamp_type>" + ((uint)punch.Source).ToString() + "</si:stamp_type>");
            stampB.Append("<si:stamp_readout_datetime>" + readTime + "</si:stamp_readout_datetime>");
            stampB.Append("<si:stamp_punch_timesi>" + rawDatetime + "</si:stamp_punch_timesi>");
            stampB.Append("<si:stamp_punch_datetime>" + punchTime + "</si:stamp_punch_datetime>");
            stampB.Append("<si:stamp_punch_ms>" + ((uint)punch.PunchDateTime.Millisecond).ToString() + "</si:stamp_punch_ms>");
            stampB.Append("<si:stamp_punch_wday>" + ((uint)punch.DayOfWeek).ToString() + "</si:stamp_punch_wday>");
            stampB.Append("<si:last_modification></si:last_modification>");
            return stampB.ToString();
        }

        /// <summary>
        /// Wraps each stamp in an si:item element in list order; an empty list gives an empty
        /// string, so the request then carries an empty parameter.
        /// </summary>
        private static string StampListBuilder(IList<CardPunchData> punches, string eventId)
        {
            var stampListB = new StringBuilder();

            foreach (var punch in punches)
            {
                stampListB.Append("<si:item>");
                stampListB.Append(StampBuilder(punch, eventId));
                stampListB.Append("</si:item> ");
            }
            return stampListB.ToString();
        }

        /// <summary>
        /// The writer is flushed but not disposed, because disposing it would also close the
        /// returned stream; Position is reset to 0 so the caller reads from the start.
        /// </summary>
        public static Stream GenerateMemoryStream(string s)
        {
            MemoryStream stream = new MemoryStream();
            StreamWriter writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }

        private static byte[] Compress(byte[] uncompressedInput)
        {
            byte[] compressedByteArray;
            using (var ms = new MemoryStream())
            {
                using (GZipStream gzip = new GZipStream(ms, CompressionMode.Compress))
                {
                    using (var msInput = new MemoryStream(uncompressedInput))
                    {
                        msInput.CopyTo(gzip);
                    }
                }
                // ToArray runs only after the GZipStream has been disposed, which writes the final
                // gzip block and trailer; reading ms earlier would give an incomplete archive.
                compressedByteArray = ms.ToArray();
            }
            return compressedByteArray;
        }

        [Serializable]
        public class SoapProperties
        {
            public string ApiKey { get; set; }
            public string EventId { get; set; }

            public SoapProperties()
            {

            }

            public SoapProperties(string apiKey, string eventId)
            {
                ApiKey = apiKey;
                EventId = eventId;
            }
        }

    }
}
