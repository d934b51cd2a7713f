// Stand-in for Android (Xamarin.Android's Android.Webkit): a web view without rendering. LoadUrl fetches the page
// with HttpClient on a worker thread and calls the app's WebViewClient and WebChromeClient as the browser does
// (ShouldInterceptRequest on the worker, the others on the main thread: ShouldOverrideUrlLoading for each redirect,
// OnPageStarted, OnProgressChanged, OnReceivedHttpError or OnReceivedError, OnPageFinished); an attachment goes to
// the download listener instead. The page's URL, status and text are kept for the host (AndroidStub.WebHost).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Util;
using AndroidStub;

namespace Android.Webkit
{
    public class WebView : Android.Views.View
    {
        const int MaxRedirects = 20;

        static readonly HttpClient _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        WebViewClient _client = new WebViewClient();
        WebChromeClient _chromeClient = new WebChromeClient();
        IDownloadListener _downloadListener;
        int _navigation;

        public WebView(Context context) : base(context)
        {
        }

        public WebView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public WebSettings Settings { get; } = new WebSettings();

        internal WebPage Page { get; private set; }

        public void SetWebViewClient(WebViewClient client) => _client = client ?? new WebViewClient();

        public void SetWebChromeClient(WebChromeClient client) => _chromeClient = client ?? new WebChromeClient();

        public void SetDownloadListener(IDownloadListener listener) => _downloadListener = listener;

        public void LoadUrl(string url) => LoadUrl(url, null);

        /// <summary>Starts loading; a later load or Destroy drops what this one has not reported yet.</summary>
        public void LoadUrl(string url, IDictionary<string, string> additionalHttpHeaders)
        {
            int navigation = Interlocked.Increment(ref _navigation);
            var headers = new Dictionary<string, string>(additionalHttpHeaders ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            headers.TryAdd("Accept", "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8");
            headers.TryAdd("User-Agent", Settings.UserAgentString);
            WebHost.Begin();
            Task.Run(() =>
            {
                try
                {
                    Navigate(navigation, url, headers);
                }
                finally
                {
                    WebHost.End();
                }
            });
        }

        /// <summary>
        /// Only bumps the navigation counter, so callbacks of earlier loads are skipped; Android's
        /// Destroy also frees the view's internal state, and the view must not be used afterwards.
        /// </summary>
        public void Destroy() => Interlocked.Increment(ref _navigation);

        void Navigate(int navigation, string url, Dictionary<string, string> headers)
        {
            for (int redirects = 0; ; redirects++)
            {
                var request = new WebResourceRequest(url, "GET", headers);
                if (redirects > 0 && OnMain(navigation, () => _client.ShouldOverrideUrlLoading(this, request)) != false)
                    return;
                WebResourceResponse response = _client.ShouldInterceptRequest(this, request);
                string error = null;
                if (response == null)
                {
                    HttpResponseMessage http = Fetch(url, headers, out error);
                    string location = http?.Headers.Location?.ToString();
                    if (location != null && (int)http.StatusCode >= 300 && (int)http.StatusCode < 400 && redirects < MaxRedirects)
                    {
                        url = new Uri(new Uri(url), location).ToString();
                        continue;
                    }
                    if (http?.Content.Headers.ContentDisposition?.DispositionType == "attachment")
                    {
                        string disposition = string.Join(", ", http.Content.Headers.GetValues("Content-Disposition"));
                        string mimeType = http.Content.Headers.ContentType?.MediaType;
                        long length = http.Content.Headers.ContentLength ?? -1;
                        OnMain(navigation, () => _downloadListener?.OnDownloadStart(url, Settings.UserAgentString, disposition, mimeType, length));
                        return;
                    }
                    if (http != null)
                        response = new WebResourceResponse(http);
                }
                OnMain(navigation, () =>
                {
                    Page = WebHost.Started(url);
                    _client.OnPageStarted(this, url, null);
                    _chromeClient.OnProgressChanged(this, 10);
                    if (error != null)
                        _client.OnReceivedError(this, request, new WebResourceError(error));
                    else if (response.StatusCode >= 400)
                        _client.OnReceivedHttpError(this, request, response);
                });
                string text = response == null ? null : response.ReadText();
                OnMain(navigation, () =>
                {
                    Page.Finish(response?.StatusCode ?? 0, text, error);
                    _chromeClient.OnProgressChanged(this, 100);
                    _client.OnPageFinished(this, url);
                });
                return;
            }
        }

        static HttpResponseMessage Fetch(string url, Dictionary<string, string> headers, out string error)
        {
            error = null;
            // Only http and https pages are fetched here; any other scheme, such as about:blank or
            // a data: URL, ends in ERR_UNKNOWN_URL_SCHEME, while Android's WebView loads those
            // itself.
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                error = "net::ERR_UNKNOWN_URL_SCHEME";
                return null;
            }
            var message = new HttpRequestMessage(HttpMethod.Get, url);
            foreach (var header in headers)
                message.Headers.TryAddWithoutValidation(header.Key, header.Value);
            try
            {
                HttpResponseMessage response = _http.Send(message);
                response.Content.LoadIntoBufferAsync().Wait();
                return response;
            }
            catch (Exception exception) when (exception is HttpRequestException || exception is TaskCanceledException || exception is AggregateException)
            {
                error = NetError(exception);
                return null;
            }
        }

        /// <summary>The browser's name for a failed request, as the app's OnReceivedError sees it.</summary>
        static string NetError(Exception exception)
        {
            if (exception is TaskCanceledException || exception.InnerException is TaskCanceledException)
                return "net::ERR_TIMED_OUT";
            switch ((exception.InnerException as SocketException)?.SocketErrorCode)
            {
                case SocketError.ConnectionRefused:
                    return "net::ERR_CONNECTION_REFUSED";
                case SocketError.HostNotFound:
                case SocketError.TryAgain:
                case SocketError.NoData:
                    return "net::ERR_NAME_NOT_RESOLVED";
                case SocketError.NetworkUnreachable:
                case SocketError.HostUnreachable:
                    return "net::ERR_ADDRESS_UNREACHABLE";
                default:
                    return "net::ERR_FAILED";
            }
        }

        /// <summary>Runs a callback of the app on the main thread, unless a later load superseded this one; null then.</summary>
        bool? OnMain(int navigation, Func<bool> callback)
        {
            bool? result = null;
            using (var done = new ManualResetEventSlim())
            {
                MainThread.Post(() =>
                {
                    try
                    {
                        if (navigation == _navigation)
                            result = callback();
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
            return result;
        }

        void OnMain(int navigation, Action callback) => OnMain(navigation, () =>
        {
            callback();
            return true;
        });
    }

    public class WebSettings : Java.Lang.Object
    {
        /// <summary>
        /// Only stored; this stub runs no scripts, while Android's WebView runs a page's JavaScript
        /// when this is true.
        /// </summary>
        public bool JavaScriptEnabled { get; set; }

        /// <summary>
        /// A fixed string in this stub; Android's default user agent depends on the device and the
        /// WebView installed.
        /// </summary>
        public string UserAgentString { get; set; } = "Mozilla/5.0 (Linux; Android 10) AppleWebKit/537.36 (KHTML, like Gecko) Version/4.0 Chrome/120.0 Mobile Safari/537.36";
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) => false;

        public virtual WebResourceResponse ShouldInterceptRequest(WebView view, IWebResourceRequest request) => null;

        public virtual void OnPageStarted(WebView view, string url, Android.Graphics.Bitmap favicon)
        {
        }

        public virtual void OnPageFinished(WebView view, string url)
        {
        }

        public virtual void OnReceivedHttpError(WebView view, IWebResourceRequest request, WebResourceResponse errorResponse)
        {
        }

        public virtual void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
        {
        }
    }

    public class WebChromeClient : Java.Lang.Object
    {
        public virtual void OnProgressChanged(WebView view, int newProgress)
        {
        }

        /// <summary>Called when a page asks for a file; the stand-in's pages never do.</summary>
        public virtual bool OnShowFileChooser(WebView webView, IValueCallback filePathCallback, FileChooserParams fileChooserParams) => false;

        public class FileChooserParams : Java.Lang.Object
        {
            public virtual Intent CreateIntent() => new Intent(Intent.ActionGetContent).SetType("*/*");

            public static Android.Net.Uri[] ParseResult(int resultCode, Intent data)
                => resultCode == (int)Android.App.Result.Ok && data?.Data != null ? new[] { data.Data } : null;
        }
    }

    public interface IValueCallback : Android.Runtime.IJavaObject
    {
        void OnReceiveValue(object value);
    }

    public interface IDownloadListener : Android.Runtime.IJavaObject
    {
        void OnDownloadStart(string url, string userAgent, string contentDisposition, string mimetype, long contentLength);
    }

    public interface IWebResourceRequest : Android.Runtime.IJavaObject
    {
        Android.Net.Uri Url { get; }

        string Method { get; }

        IDictionary<string, string> RequestHeaders { get; }
    }

    sealed class WebResourceRequest : Java.Lang.Object, IWebResourceRequest
    {
        internal WebResourceRequest(string url, string method, IDictionary<string, string> headers)
        {
            Url = Android.Net.Uri.Parse(url);
            Method = method;
            RequestHeaders = headers;
        }

        public Android.Net.Uri Url { get; }

        public string Method { get; }

        public IDictionary<string, string> RequestHeaders { get; }
    }

    public class WebResourceResponse : Java.Lang.Object
    {
        public WebResourceResponse(string mimeType, string encoding, Stream data)
        {
            MimeType = mimeType;
            Encoding = encoding;
            Data = data;
        }

        internal WebResourceResponse(HttpResponseMessage response)
            : this(response.Content.Headers.ContentType?.MediaType ?? "text/html", response.Content.Headers.ContentType?.CharSet,
                  new MemoryStream(response.Content.ReadAsByteArrayAsync().Result))
        {
            StatusCode = (int)response.StatusCode;
            ReasonPhrase = response.ReasonPhrase;
            ResponseHeaders = response.Headers.Concat(response.Content.Headers)
                .ToDictionary(h => h.Key, h => string.Join(", ", h.Value), StringComparer.OrdinalIgnoreCase);
        }

        public string MimeType { get; set; }

        public string Encoding { get; set; }

        public Stream Data { get; set; }

        public int StatusCode { get; private set; } = 200;

        public string ReasonPhrase { get; private set; } = "OK";

        public IDictionary<string, string> ResponseHeaders { get; set; }

        internal string ReadText()
        {
            if (Data == null)
                return "";
            System.Text.Encoding encoding;
            try
            {
                encoding = string.IsNullOrWhiteSpace(Encoding) ? System.Text.Encoding.UTF8 : System.Text.Encoding.GetEncoding(Encoding.Trim());
            }
            catch (ArgumentException)
            {
                encoding = System.Text.Encoding.UTF8;
            }
            using (var reader = new StreamReader(Data, encoding))
                return reader.ReadToEnd();
        }
    }

    public class WebResourceError : Java.Lang.Object
    {
        internal WebResourceError(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }
}
