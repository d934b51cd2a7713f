/*
 * Routes each log call to up to three sinks: an optional plain-text log file, Android's logcat,
 * and App Center analytics and crash reporting. Two separate thresholds decide where a call goes.
 * A call at level X is written locally when the log level is at or below X, and is sent for
 * tracking when the tracking level is at or below X. Initialize should run first, because it sets
 * the diagnostic flag that starts App Center and fixes the per-start log file path that
 * WriteLogFile and WriteLogLine use. All state is static and shared by every caller, and only the
 * file append is under a lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;

using MiniReader.Helpers;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;


namespace MiniReader.Application
{
    // Log levels: VERBOSE < DEBUG < INFO < WARN < ERROR.
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    internal static class Logger
    {
        /// <summary>
        /// Only the order of these numbers matters, because every check is a &lt;= comparison. With
        /// the log level at INFO (4), Verbose (2) and Debug (3) are skipped while Info, Warn and
        /// Error pass. FATAL (8) and OFF (10) are both above ERROR (6), so either one silences
        /// every method here, and ALL (0) lets every one through.
        /// </summary>
        public enum LogLevel
        {
            ALL = 0,
            VERBOSE = 2,
            DEBUG = 3,
            INFO = 4,
            WARN = 5,
            ERROR = 6,
            FATAL = 8,
            OFF = 10,
        }

        /// <summary>
        /// Passed as the app secret to AppCenter.Start the first time diagnostic sending is
        /// switched on.
        /// </summary>
        public const string APP_CENTER_SECRET = "00000000-0000-0000-0000-000000000000";
        /// <summary>
        /// Both thresholds start at INFO, so Verbose and Debug calls reach neither logcat, the file
        /// nor tracking until SetLogLevel or SetTrackingLevel lowers them.
        /// </summary>
        public const LogLevel DEFAULT_LOG_LEVEL = LogLevel.INFO;
        public const LogLevel DEFAULT_TRACKING_LEVEL = LogLevel.INFO;

        /// <summary>
        /// Guards InitializeAppCenter so AppCenter.Start runs at most once per process, even if
        /// SendDiagnosticData is turned off and on again.
        /// </summary>
        private static bool _appCenterInitialized = false;

        /// <summary>
        /// Checked at send time by TrackEvent and TrackError, so turning it off stops uploads even
        /// though App Center stays started.
        /// </summary>
        private static bool _sendDiagnosticData = false;
        private static LogLevel _logLevel = DEFAULT_LOG_LEVEL;
        private static LogLevel _trackingLevel = DEFAULT_TRACKING_LEVEL;

        /// <summary>
        /// File logging starts disabled, and _logFilePath stays null until Initialize assigns it.
        /// </summary>
        private static bool _writeLogFile = false;
        private static string _logFilePath;

        /// <summary>
        /// Turning this on creates the file at _logFilePath, so it is meant to be set after
        /// Initialize has built that path; turning it off leaves any existing file in place.
        /// </summary>
        public static bool WriteLogFile
        {
            get
            {
                return _writeLogFile;
            }
            set
            {
                _writeLogFile = value;
                if (_writeLogFile)
                {
                    AndroidHelper.CreateFileIfNotExists(_logFilePath);
                }
            }
        }

        /// <summary>
        /// The path is fixed by Initialize and changes only if Initialize is called again.
        /// </summary>
        public static string LogFilePath
        {
            get
            {
                return _logFilePath;
            }
        }

        /// <summary>
        /// Assigning true starts App Center on the first such assignment; assigning false only
        /// stops further events and errors from being sent.
        /// </summary>
        public static bool SendDiagnosticData
        {
            get
            {
                return _sendDiagnosticData;
            }
            set
            {
                _sendDiagnosticData = value;
                InitializeAppCenter();
            }
        }

        /// <summary>
        /// Sets the diagnostic flag first, so App Center can start before any logging. It then
        /// names a new file from the local time of the call in the form yyyyMMdd_HHmmss.txt, so
        /// each app start writes to its own file under logFileBasePath, joined with a forward
        /// slash.
        /// </summary>
        public static void Initialize(bool sendDiagnosticData, string logFileBasePath)
        {
            SendDiagnosticData = sendDiagnosticData;

            // Create this log app start.
            string fileName = string.Format(CultureInfo.InvariantCulture, "{0:yyyyMMdd_HHmmss}.txt", DateTime.Now);
            _logFilePath = logFileBasePath + "/" + fileName;
        }

        /// <summary>
        /// Affects only the file and logcat output; the App Center threshold is set separately with
        /// SetTrackingLevel.
        /// </summary>
        public static void SetLogLevel(LogLevel logLevel)
        {
            _logLevel = logLevel;
        }

        /// <summary>
        /// Affects only TrackEvent and TrackError, and events are still dropped unless
        /// SendDiagnosticData is true.
        /// </summary>
        public static void SetTrackingLevel(LogLevel trackingLevel)
        {
            _trackingLevel = trackingLevel;
        }

        /// <summary>
        /// The file line carries the plain message, while logcat gets the message with the
        /// properties appended; the properties go unchanged to App Center as event properties.
        /// </summary>
        public static void Verbose(string tag, string methodName, string message, IDictionary<string, string> properties = null)
        {
            if (_logLevel <= LogLevel.VERBOSE)
            {
                WriteLogLine(tag, methodName, message);
                Android.Util.Log.Verbose(tag, AddPropertiesToLogMessage(methodName, message, properties));
            }

            if (_trackingLevel <= LogLevel.VERBOSE)
            {
                TrackEvent(tag, methodName, message, properties);
            }
        }

        /// <summary>
        /// Bypasses both thresholds, logcat and tracking: the line goes only to the log file, and
        /// only while WriteLogFile is on.
        /// </summary>
        public static void LocalDebug(string tag, string methodName, string message)
        {
            WriteLogLine(tag, methodName, message);
        }

        /// <summary>
        /// Same flow as Verbose at DEBUG (3), so it passes when the log level is ALL, VERBOSE or
        /// DEBUG.
        /// </summary>
        public static void Debug(string tag, string methodName, string message, IDictionary<string, string> properties = null)
        {
            if (_logLevel <= LogLevel.DEBUG)
            {
                WriteLogLine(tag, methodName, message);
                Android.Util.Log.Debug(tag, AddPropertiesToLogMessage(methodName, message, properties));
            }

            if (_trackingLevel <= LogLevel.DEBUG)
            {
                TrackEvent(tag, methodName, message, properties);
            }
        }

        /// <summary>
        /// Passes at the default thresholds, so without level changes Info calls reach logcat, the
        /// file when enabled, and App Center when diagnostics are on.
        /// </summary>
        public static void Info(string tag, string methodName, string message, IDictionary<string, string> properties = null)
        {
            if (_logLevel <= LogLevel.INFO)
            {
                WriteLogLine(tag, methodName, message);
                Android.Util.Log.Info(tag, AddPropertiesToLogMessage(methodName, message, properties));
            }

            if (_trackingLevel <= LogLevel.INFO)
            {
                TrackEvent(tag, methodName, message, properties);
            }
        }

        /// <summary>
        /// Forwards with a null exception, so the message-only branch of the full overload runs.
        /// </summary>
        public static void Warn(string tag, string methodName, string message)
        {
            Warn(tag, methodName, null, message, null);
        }
        
        public static void Warn(string tag, string methodName, string message, IDictionary<string, string> properties = null)
        {
            Warn(tag, methodName, null, message, properties);
        }
        
        /// <summary>
        /// Without an exception, the message is logged and tracked as an event prefixed with
        /// [WARNING]. With one, the file gets exception.ToString(), logcat gets the exception
        /// wrapped as a Java throwable plus the text from CreateLogMessage, and tracking sends the
        /// exception to Crashes and also an event that joins message, type and exception text.
        /// </summary>
        public static void Warn(string tag, string methodName, Exception exception, string message = null, IDictionary<string, string> properties = null)
        {
            if (_logLevel <= LogLevel.WARN)
            {
                if (exception == null)
                {
                    WriteLogLine(tag, methodName, "[WARNING] " + message);
                    Android.Util.Log.Warn(tag, CreateLogMessage(methodName, null, message, properties));
                }
                else
                {
                    WriteLogLine(tag, methodName, "[WARNING] " + exception.ToString());
                    Android.Util.Log.Warn(tag, Java.Lang.Throwable.FromException(exception), CreateLogMessage(methodName, exception, message, properties));
                }
            }

            if (_trackingLevel <= LogLevel.WARN)
            {
                if (exception == null)
                {
                    TrackEvent(tag, methodName, "[WARNING] " + message, properties);
                }
                else
                {
                    TrackError(exception, properties);
                    if (!string.IsNullOrEmpty(message))
                    {
                        // For message "Upload" and an InvalidOperationException whose message is
                        // "x", the event text becomes "Upload System.InvalidOperationException:
                        // x", because GetType().ToString() gives the full type name.
                        message = string.Format("{0} {1}: {2}", message, exception.GetType().ToString(), exception.Message);
                    }
                    else
                    {
                        // With no message, only the type and exception text remain, for example
                        // "System.InvalidOperationException: x".
                        message = string.Format("{1}: {2}", message, exception.GetType().ToString(), exception.Message);
                    }
                    TrackEvent(tag, methodName, "[WARNING] " + message, properties);
                }
            }
        }

        /// <summary>
        /// Forwards with a null exception, so the call is logged and tracked as a plain message
        /// with the [ERROR] prefix.
        /// </summary>
        public static void Error(string tag, string methodName, string message)
        {
            Error(tag, methodName, null, message, null);
        }
        
        /// <summary>
        /// Follows the exception-aware Warn overload at ERROR (6) with an [ERROR] prefix; as the
        /// highest level with a method here, it still passes when either threshold is set to ERROR.
        /// </summary>
        public static void Error(string tag, string methodName, Exception exception, string message = null, IDictionary<string, string> properties = null)
        {
            if (_logLevel <= LogLevel.ERROR)
            {
                if (exception == null)
                {
                    WriteLogLine(tag, methodName, "[ERROR] " + message);
                    Android.Util.Log.Error(tag, CreateLogMessage(methodName, null, message, properties));
                }
                else
                {
                    WriteLogLine(tag, methodName, "[ERROR] " + exception.ToString());
                    // Java.Lang.Throwable.FromException wraps the managed exception so logcat can
                    // print it as a Java throwable next to the text.
                    Android.Util.Log.Error(tag, Java.Lang.Throwable.FromException(exception), CreateLogMessage(methodName, exception, message, properties));
                }
            }

            if (_trackingLevel <= LogLevel.ERROR)
            {
                if (exception == null)
                {
                    TrackEvent(tag, methodName, "[ERROR] " + message, properties);
                }
                else
                {
                    // The exception goes to Crashes before the event is built, so one call
                    // produces both an error report and an analytics event.
                    TrackError(exception, properties);
                    if (!string.IsNullOrEmpty(message))
                    {
                        message = string.Format("{0} {1}: {2}", message, exception.GetType().ToString(), exception.Message);
                    }
                    else
                    {
                        message = string.Format("{1}: {2}", message, exception.GetType().ToString(), exception.Message);
                    }
                    TrackEvent(tag, methodName, "[ERROR] " + message, properties);
                }
            }
        }

        /// <summary>
        /// Starts App Center with the Analytics and Crashes services only when sending is on and it
        /// has not been started yet; with the flag false the call does nothing.
        /// </summary>
        private static void InitializeAppCenter()
        {
            if (_sendDiagnosticData && !_appCenterInitialized)
            {
                AppCenter.Start(APP_CENTER_SECRET,
                       typeof(Analytics),
                       typeof(Crashes));
                _appCenterInitialized = true;
            }
        }

        /// <summary>
        /// Builds the logcat text for Warn and Error. A null message becomes empty, and an
        /// exception turns it into "[EXCEPTION] msg: Message=...; InnerException=[...];
        /// StackTrace=[...]" before the method name and properties are added.
        /// </summary>
        private static string CreateLogMessage(string methodName, Exception exception, string message, IDictionary<string, string> properties)
        {
            string logMessage = string.Empty;
            if (message != null)
            {
                logMessage = message;
            }

            if (exception != null)
            {
                logMessage = string.Format("[EXCEPTION] {0}: Message={1}; InnerException=[{2}]; StackTrace=[{3}]", logMessage, exception.Message, exception.InnerException, exception.StackTrace);
            }

            return AddPropertiesToLogMessage(methodName, logMessage, properties);
        }

        /// <summary>
        /// Produces "(method) message", plus ": key=value, ..." when there are properties. For
        /// methodName Save, message done and properties a=1, b=2 the result is "(Save) done: a=1,
        /// b=2"; a null or empty dictionary gives "(Save) done".
        /// </summary>
        private static string AddPropertiesToLogMessage(string methodName, string message, IDictionary<string, string> properties)
        {
            if (properties != null)
            {
                StringBuilder properiesToLog = new StringBuilder();
                foreach (KeyValuePair<string, string> property in properties)
                {
                    // The separator goes before every pair except the first, so there is no
                    // trailing comma.
                    if (properiesToLog.Length > 0)
                    {
                        properiesToLog.Append(", ");
                    }
                    properiesToLog.Append(property.Key);
                    properiesToLog.Append("=");
                    properiesToLog.Append(property.Value);
                }

                if (properiesToLog.Length > 0)
                {
                    return string.Format("({0}) {1}: {2}", methodName, message, properiesToLog.ToString());
                }
            }

            return string.Format("({0}) {1}", methodName, message);
        }

        /// <summary>
        /// The event name is the whole "[tag] (method) text" string, and the properties are sent as
        /// given.
        /// </summary>
        private static void TrackEvent(string tag, string methodName, string name, IDictionary<string, string> properties)
        {
            if (_sendDiagnosticData)
            {
                Analytics.TrackEvent("[" + tag + "] (" + methodName + ") " + name, properties);
            }
        }

        /// <summary>
        /// Reports a handled exception to Crashes; nothing is sent while diagnostics are off.
        /// </summary>
        private static void TrackError(Exception exception, IDictionary<string, string> properties)
        {
            if (_sendDiagnosticData)
            {
                Crashes.TrackError(exception, properties);
            }
        }

        /// <summary>
        /// Each level method calls this inside its log-level check, so file output follows the same
        /// filter as logcat, but properties are never written to the file.
        /// </summary>
        private static void WriteLogLine(string tag, string methodName, string message)
        {
            if (_writeLogFile)
            {
                // Local time as HH:mm:ss.fff, giving lines like "14:03:07.125 [Db] (Save) done".
                string logLine = DateTime.Now.ToString("HH:mm:ss.fff") + " [" + tag + "] (" + methodName + ") " + message;

                // The lock object is the path string itself, so appends through this method are
                // serialized for one path instance.
                lock (_logFilePath)
                {
                    // An exception from the append is caught and dropped, so the caller is not
                    // interrupted and that line is lost.
                    try
                    {
                        AndroidHelper.AppendAllText(_logFilePath, logLine + "\n");
                    }
                    catch (System.Exception)
                    {
                        // Just continue.
                    }
                }
            }

            AddToDebugLogHistory(tag, methodName, message);
        }

        private static void AddToDebugLogHistory(string tag, string methodName, string message)
        {
        }
    }
}
