// Stand-in for Android (Xamarin.Android's Android.App.DownloadManager): downloads a request's URL with its headers
// on a worker thread into the phone's public folder of the request (<data folder>/sdcard/Download/...); the host
// reads the downloads from AndroidStub.WebHost.
using System.Collections.Generic;
using Android.Content;

namespace Android.App
{
    public class DownloadManager : Java.Lang.Object
    {
        internal static readonly DownloadManager Instance = new DownloadManager();

        long _lastId;

        DownloadManager()
        {
        }

        public static DownloadManager FromContext(Context context) => (DownloadManager)context.GetSystemService(Context.DownloadService);

        public long Enqueue(Request request)
        {
            long id = System.Threading.Interlocked.Increment(ref _lastId);
            AndroidStub.WebHost.Download(id, request.Url, request.Headers, request.DirectoryType, request.SubPath);
            return id;
        }

        public class Request : Java.Lang.Object
        {
            public Request(Android.Net.Uri uri)
            {
                Url = uri.ToString();
            }

            internal string Url { get; }

            internal Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();

            internal string DirectoryType { get; private set; }

            internal string SubPath { get; private set; }

            public Request AddRequestHeader(string header, string value)
            {
                Headers[header] = value;
                return this;
            }

            public void AllowScanningByMediaScanner()
            {
            }

            public Request SetDestinationInExternalPublicDir(string dirType, string subPath)
            {
                DirectoryType = dirType;
                SubPath = subPath;
                return this;
            }

            /// <summary>
            /// The visibility, title and description are ignored here; Android's DownloadManager
            /// uses them for the download's system notification.
            /// </summary>
            public Request SetNotificationVisibility(DownloadVisibility visibility) => this;

            public Request SetTitle(string title) => this;

            public Request SetDescription(string description) => this;
        }
    }

    public enum DownloadVisibility
    {
        Visible = 0,
        VisibleNotifyCompleted = 1,
        Hidden = 2,
        VisibleNotifyOnlyCompletion = 3,
    }
}
