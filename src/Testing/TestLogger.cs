/*
 * Writes timing and size measurements for test runs to the console with a #### prefix: one
 * stopwatch field is reset, then read after each stage, and serialized size is measured in memory.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace MiniReader.Testing
{
    internal static class TestLogger
    {
        private static DateTime _stopWatchTime1;

        #region stopWatch1

        public static void ResetStopWatch1()
        {
            _stopWatchTime1 = DateTime.Now;
        }

        public static void LogStopWatch1(string logText)
        {
            TimeSpan span = DateTime.Now - _stopWatchTime1;
            // Milliseconds divided by 1000 give seconds with six decimals: 1234.5 ms prints
            // 1.234500.
            string spanText = string.Format("{0:0.000000}", span.TotalMilliseconds / 1000);
            WriteLogLine(spanText + " seconds  -- " + logText);
        }

        public static void LogAndResetStopWatch1(string logText)
        {
            LogStopWatch1(logText);
            ResetStopWatch1();
        }
        #endregion

        public static void LogSizeOfSerializedObject(Object obj, string logText)
        {
            long length = 0;
            using (Stream stream = new MemoryStream())
            {
                // With no byte-order mark and leaveOpen set to true, Length counts only JSON bytes
                // and can still be read after the writer is disposed and flushed.
                using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, true))
                {
                    JsonSerializer serializer = new JsonSerializer { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };
                    serializer.Serialize(writer, obj);
                }
                length = stream.Length;
            }

            WriteLogLine(string.Format("{0}: {1} bytes", logText, length));
        }

        private static void WriteLogLine(string logText)
        {
            Console.WriteLine("#### " + logText);
        }
    }
}
