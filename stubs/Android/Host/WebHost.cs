// Stand-in for the screen of the web view and the phone's download list: what the app's web views loaded (URL,
// HTTP status, text) and what its download requests fetched, for the Phone host and the tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace AndroidStub
{
    /// <summary>A page a web view loaded: its URL, HTTP status (0 when the request failed), text or network error.</summary>
    public sealed class WebPage
    {
        internal WebPage(string url)
        {
            Url = url;
        }

        public string Url { get; }

        public bool Finished { get; private set; }

        public int StatusCode { get; private set; }

        public string Text { get; private set; }

        public string Error { get; private set; }

        internal void Finish(int statusCode, string text, string error)
        {
            StatusCode = statusCode;
            Text = text;
            Error = error;
            Finished = true;
        }

        public override string ToString() => Url + " " + (Error ?? StatusCode.ToString());
    }

    /// <summary>A download of the download manager: its URL, file, and HTTP status once done (0 when it failed).</summary>
    public sealed class WebDownload
    {
        internal WebDownload(long id, string url, string file)
        {
            Id = id;
            Url = url;
            File = file;
        }

        public long Id { get; }

        public string Url { get; }

        public string File { get; }

        public bool Finished { get; internal set; }

        public int StatusCode { get; internal set; }

        public override string ToString() => Url + " -> " + File + (Finished ? " " + StatusCode : " (running)");
    }

    public static class WebHost
    {
        static readonly object _gate = new object();
        static readonly List<WebDownload> _downloads = new List<WebDownload>();
        static readonly HttpClient _http = new HttpClient();
        static int _running;

        /// <summary>The page the app's web views started last, or null.</summary>
        public static WebPage LastPage { get; private set; }

        public static IReadOnlyList<WebDownload> Downloads
        {
            get
            {
                lock (_gate)
                    return _downloads.ToList();
            }
        }

        /// <summary>Waits until no page load nor download is running and the main thread is idle.</summary>
        public static bool WaitIdle(int timeoutMs = 10000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_gate)
            {
                while (_running > 0)
                {
                    int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0)
                        return false;
                    Monitor.Wait(_gate, left);
                }
            }
            return MainThread.WaitIdle(0, Math.Max(1, (int)(end - DateTime.UtcNow).TotalMilliseconds));
        }

        internal static void Begin()
        {
            lock (_gate)
                _running++;
        }

        internal static void End()
        {
            lock (_gate)
            {
                _running--;
                Monitor.PulseAll(_gate);
            }
        }

        internal static WebPage Started(string url) => LastPage = new WebPage(url);

        internal static void Download(long id, string url, IDictionary<string, string> headers, string directoryType, string subPath)
        {
            string name = subPath ?? Path.GetFileName(new Uri(url).LocalPath);
            string file = Path.Combine(Host.DataDir, "sdcard", directoryType ?? "Download", name);
            var download = new WebDownload(id, url, file);
            lock (_gate)
                _downloads.Add(download);
            Begin();
            Task.Run(() =>
            {
                try
                {
                    var message = new HttpRequestMessage(HttpMethod.Get, url);
                    foreach (var header in headers)
                        message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    using (HttpResponseMessage response = _http.Send(message))
                    {
                        download.StatusCode = (int)response.StatusCode;
                        if (response.IsSuccessStatusCode)
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(file));
                            System.IO.File.WriteAllBytes(file, response.Content.ReadAsByteArrayAsync().Result);
                        }
                    }
                }
                catch (Exception exception) when (exception is HttpRequestException || exception is TaskCanceledException || exception is AggregateException || exception is IOException)
                {
                    download.StatusCode = 0;
                }
                finally
                {
                    download.Finished = true;
                    End();
                }
            });
        }
    }
}
