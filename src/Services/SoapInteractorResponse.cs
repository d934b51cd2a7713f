/*
 * Wraps one stamp server reply or transport error and interprets the reply by plain string search
 * for tags rather than an XML parser. SoapReturn is the content of si:return, and SoapErrorCode,
 * SoapResult, SoapResultCount and SoapCalledFunction are all read from inside it. WasSuccessful
 * and CompleteErrorMessages combine the top-level error code with the per-item codes in si:result.
 * They cache their result in serialized fields, so later calls, including on a
 * DataContract-deserialized copy, skip reparsing. Protocol Buffers serialization carries only
 * RawResponse, ErrorMessage and Timestamp.
 */
using MiniReader.Helpers;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace MiniReader.Services
{
    /// <summary>
    /// Stamp Server Response
    /// </summary>
    [Serializable]
    [DataContract]
    [ProtoContract(UseProtoMembersOnly = true)]
    public class SoapInteractorResponse
    {
        // Original XML document
        [ProtoMember(1), DataMember(IsRequired = false)]
        public string RawResponse = "";
        /// <summary>
        /// Holds the transport or local error text when no reply was received; the constructors set
        /// exactly one of RawResponse and ErrorMessage.
        /// </summary>
        [ProtoMember(2), DataMember(IsRequired = false)]
        public string ErrorMessage = "";
        [ProtoMember(3), DataMember(IsRequired = false)]
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// The exact bytes sent, gzipped if the upload was compressed, kept for RetryRequestBytes;
        /// excluded from XML serialization and, lacking a ProtoMember, from protobuf.
        /// </summary>
        [DataMember(IsRequired = false), XmlIgnore]
        public byte[] RequestBytes;
        /// <summary>
        /// The sentinel marks the CompleteErrorMessages cache as not yet filled.
        /// </summary>
        [DataMember(IsRequired = false)]
        public string CompleteErrorMessagesFastAccess = "{ empty }";
        /// <summary>
        /// Cache for WasSuccessful: 0 not yet computed, 1 success, 2 failure.
        /// </summary>
        [DataMember(IsRequired = false)]
        public int WasSucessfulFastAccess;

        public bool HasRawResponse => RawResponse != "";
        public bool HasSoapReturn => !string.IsNullOrEmpty(this.SoapReturn);
        /// <summary>
        /// When there is a raw response but si:return is missing or has no content, the result is
        /// null rather than empty.
        /// </summary>
        public string SoapReturn
        {
            get
            {
                if (this.HasRawResponse)
                    return GetValueBetweenTags(this.RawResponse, "si:return");
                else
                    return "";
            }
        }
        /// <summary>
        /// -1 means no si:return at all. A present si:return without a parsable errorCode yields 0,
        /// because TryParse leaves 0 on failure, and so counts as no error.
        /// </summary>
        public int SoapErrorCode
        {
            get
            {
                if (this.HasSoapReturn)
                {
                    int.TryParse(GetValueBetweenTags(this.SoapReturn, "si:errorCode"), out var value);
                    return value;
                }
                else
                    return -1;
            }
        }
        public bool HasSoapErrorCodeNull => this.SoapErrorCode == 0;
        /// <summary>
        /// With a si:return the server code is mapped to text, so code 0 gives an empty string;
        /// otherwise this falls back to the transport ErrorMessage.
        /// </summary>
        public string SoapOrNormalErrorMessage
        {
            get
            {
                if (this.SoapErrorCode != -1)
                    return ErrorCodeText(this.SoapErrorCode);
                else
                    return this.ErrorMessage;
            }
        }
        /// <summary>
        /// operation type dependent (NOT the amount of items in SiResult)
        /// </summary>
        public int SoapResultCount
        {
            get
            {
                if (this.HasSoapReturn)
                {
                    int.TryParse(GetValueBetweenTags(this.SoapReturn, "si:resultCount"), out var value);
                    return value;
                }
                else
                    return -1;
            }
        }
        public string SoapCalledFunction
        {
            get
            {
                if (this.HasSoapReturn)
                    return GetValueBetweenTags(this.SoapReturn, "si:Called_Function");
                else
                    return "";
            }
        }
        public bool HasSoapResult => !string.IsNullOrEmpty(this.SoapResult);
        public string SoapResult
        {
            get
            {
                if (this.HasSoapReturn)
                    return GetValueBetweenTags(this.SoapReturn, "si:result");
                else
                    return "";
            }
        }
        // soapErrorCode has to be 0 and all soapResults too
        private static bool WasSuccessfulIntern(SoapInteractorResponse response)
        {
            // Success needs a si:return, an error code of 0 and, when si:result has content,
            // per-item codes that reduce to exactly one distinct value 0. Items 0, 0 and 19 reduce
            // to 0 and 19 and fail. A non-empty si:result from which no items are parsed reduces
            // to nothing and also fails.
            if (response == null)
                return false;
            if (!response.HasSoapReturn)
                return false;
            bool resultWasSuccessful = true;
            if (response.HasSoapResult)
            {
                List<int> allErrorCodes = AllSiResultsErrorCodesFromSiResult(response.SoapResult);
                var summarized = GetSummerizedSiResults(allErrorCodes);
                resultWasSuccessful = false;
                if (summarized.Count == 1 && summarized[0] == 0)
                    resultWasSuccessful = true;
            }
            return (response.SoapErrorCode == 0) && (resultWasSuccessful);
        }
        /// <summary>
        /// Computes once and stores the outcome on the response itself, so this call modifies the
        /// instance.
        /// </summary>
        public static bool WasSuccessful(SoapInteractorResponse response)
        {
            if (response == null)
                return false;
            if (response.WasSucessfulFastAccess == 0)
            {
                bool wasSucessful = WasSuccessfulIntern(response);
                if (wasSucessful)
                    response.WasSucessfulFastAccess = 1;
                else
                    response.WasSucessfulFastAccess = 2;
                return wasSucessful;
            }
            else if (response.WasSucessfulFastAccess == 1)
                return true;
            else
                return false;
        }
        // believe/assume from success on local machine is given
        private static string CompleteErrorMessagesIntern(SoapInteractorResponse response)
        {
            // Without si:return only the transport error text is available. With si:result, the
            // per-item codes plus the top-level code are deduplicated in first-seen order and each
            // mapped to text. For example, items 19 and 19 with top-level code 10 give Duplicate
            // punch, Not enough rights or wrong event id.
            if (response == null)
                return "local";
            if (!response.HasSoapReturn)
                return response.ErrorMessage;
            if (response.HasSoapResult)
            {
                List<int> allErrorCodes = AllSiResultsErrorCodesFromSiResult(response.SoapResult);
                allErrorCodes.Add(response.SoapErrorCode);
                var summarized = GetSummerizedSiResults(allErrorCodes);
                var errorMsges = GetErrorMessges(summarized);
                return string.Join(", ", errorMsges);
            }
            return response.SoapOrNormalErrorMessage;

        }
        public static string CompleteErrorMessages(SoapInteractorResponse response)
        {
            if (response == null)
                return "";
            // Any computed text, including an empty one, replaces the sentinel and is returned
            // unchanged on later calls.
            if (response.CompleteErrorMessagesFastAccess == "{ empty }")
            {
                var resp = CompleteErrorMessagesIntern(response);
                response.CompleteErrorMessagesFastAccess = resp;
                return resp;
            }
            return response.CompleteErrorMessagesFastAccess;
        }
        // to be able to do this operation, siResult has to be reduced
        private static List<int> AllSiResultsErrorCodesFromSiResult(string siResult)
        {
            // First drops the leading entry, either an empty si:item element or the first complete
            // si:item. It then narrows to the text between the first opening and the last closing
            // si:item to strip the outer wrapper, and removes the items one by one. A first item
            // followed by an outer item wrapping items 0 and 19 yields the codes 0 and 19, and an
            // item whose content is not a plain integer is recorded as 0.
            var tagX = "si:item";
            var stringToCutOff = $"<{tagX}/>";
            var errorCodeList = new List<int>();
            if (siResult.StartsWith(stringToCutOff))
            {
                siResult = siResult.Substring(stringToCutOff.Length);
            }
            else
            {
                // cutoff first item for convenience
                GetValueBetweenTags(ref siResult, tagX, removeFoundLine: true);
            }

            // searching this looks promising since si:result contains unnecessary si:item around si:item
            //<si:result><si:item> <si:item><si:responseItem>...
            int startIndex = siResult.IndexOf($"<{tagX}>") + tagX.Length + 2;
            int endIndex = siResult.LastIndexOf($"</{tagX}>");
            //with unnecessary item0 tags
            if (endIndex >= startIndex)
                siResult = siResult.Substring(startIndex, endIndex - startIndex);
            while (true)
            {
                string siResultSingleResponse = GetValueBetweenTags(ref siResult, tagX, removeFoundLine: true);
                if (siResultSingleResponse == null)
                {
                    break;
                }
                else
                {
                    int.TryParse(siResultSingleResponse, out int errorCodeSingleResponse);
                    errorCodeList.Add(errorCodeSingleResponse);
                }
            }
            return errorCodeList;
        }
        /// <summary>
        /// Removes duplicates while keeping the order of first appearance, which fixes the order of
        /// the joined error messages.
        /// </summary>
        private static List<int> GetSummerizedSiResults(List<int> allResults)
        {
            List<int> summarizedResult = new List<int>();
            foreach (int errorCode in allResults)
            {
                if (!summarizedResult.Contains(errorCode))
                    summarizedResult.Add(errorCode);
            }
            return summarizedResult;
        }
        private static List<string> GetErrorMessges(List<int> errorCodes)
        {
            List<string> errorMessages = new List<string>();
            foreach (int errorCode in errorCodes)
            {
                errorMessages.Add(ErrorCodeText(errorCode));
            }
            return errorMessages;
        }


        public SoapInteractorResponse()
        {

        }

        public SoapInteractorResponse(string responseOrError, bool isResponse, string request)
        {
            if (isResponse)
                RawResponse = responseOrError;
            else
                ErrorMessage = responseOrError;
            Timestamp = DateTime.Now;
        }
        /// <summary>
        /// Timestamp is taken from the local clock when the response is created, right after the
        /// attempt finished.
        /// </summary>
        public SoapInteractorResponse(string responseOrError, bool isResponse, byte[] request)
        {
            if (isResponse)
                RawResponse = responseOrError;
            else
                ErrorMessage = responseOrError;
            Timestamp = DateTime.Now;
            RequestBytes = request;
        }
        // rawInput can be modified with removeFoundLine = true
        private static string GetValueBetweenTags(ref string rawInput, string tag, bool removeFoundLine = false)
        {
            try
            {
                // startIndex points just past the opening tag, whose length is tag.Length + 2; for
                // si:item (7 characters) an opening tag at index 0 gives 9.
                var startIndex = rawInput.IndexOf($"<{tag}>") + tag.Length + 2;
                var endIndex = rawInput.IndexOf($"</{tag}>");

                // An element with no content makes endIndex equal startIndex and returns null, not
                // an empty string.
                if (startIndex != -1 && endIndex != -1 && endIndex > startIndex)
                {
                    var target = rawInput.Substring(startIndex, endIndex - startIndex);
                    if (removeFoundLine)
                    {
                        // startIndex - tag.Length - 2 is back at the opening angle bracket and
                        // endIndex + tag.Length + 3 is just past the closing tag, so the whole
                        // element is cut out of rawInput.
                        var modifiedRawInput = rawInput.Substring(0, startIndex - tag.Length - 2) + rawInput.Substring(endIndex + (tag.Length + 3));
                        rawInput = modifiedRawInput;
                    }
                    return target;
                }
                else
                    return null;
            }
            catch
            {
                return null;
            }
        }



        private static string GetValueBetweenTags(string rawInput, string tag)
        {
            try
            {
                var startIndex = rawInput.IndexOf($"<{tag}>") + tag.Length + 2;
                var endIndex = rawInput.IndexOf($"</{tag}>");

                if (startIndex != -1 && endIndex != -1 && endIndex > startIndex)
                {
                    var target = rawInput.Substring(startIndex, endIndex - startIndex);
                    return target;
                }
                else
                    return null;
            }
            catch
            {
                return null;
            }

        }
        // Identifly a possoble error
        public static String ErrorCodeText(int errorCode)
        {
            // Code 0 maps to an empty string, so success adds no visible text to joined messages;
            // -1 and any unlisted code give Other error.
            switch (errorCode)
            {
                case 0:           //full success
                    return "";
                case 2:
                    return "Invalid parameter";
                case 4:
                    return "Invalid event ID";
                case 6:
                    return "Offset out of range";
                case 8:
                    return "Count out of range";
                case 10:
                    return "Not enough rights or wrong event id";
                case 12:
                    return "Error unknown";
                case 14:
                    return "Invalid card ID";
                case 15:
                    return "Invalid control code";
                case 16:
                    return "Invalid stamp type";
                case 17:
                    return "Invalid readout time";
                case 18:
                    return "Invalid punch time";
                case 19:
                    return "Duplicate punch";               // response to multiple stamps operation where one or more stamps already exists
                default:          //errorCode smaller 0 or unknown errors
                    return "Other error";
            }
        }


    }
}
