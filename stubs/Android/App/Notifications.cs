// Stand-in for Android (Xamarin.Android's notifications and PendingIntent): notifications are recorded for the host
// (AndroidStub.Notifications); a pending intent keeps its intent.
using System.Collections.Generic;
using System.Linq;
using Android.Content;

namespace Android.App
{
    public class Notification : Java.Lang.Object
    {
        public string Title { get; internal set; }
        public string Text { get; internal set; }

        public override string ToString() => Title + (string.IsNullOrEmpty(Text) ? "" : ": " + Text);

        public class Builder : Java.Lang.Object
        {
            readonly Notification _notification = new Notification();

            public Builder(Context context)
            {
            }

            public Builder(Context context, string channelId)
            {
            }

            public Builder SetContentTitle(string title)
            {
                _notification.Title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                _notification.Text = text;
                return this;
            }

            // The ticker, the icon and the content intent are not shown by the host.
            public Builder SetTicker(string ticker) => this;

            public Builder SetSmallIcon(int icon) => this;

            public Builder SetContentIntent(PendingIntent intent) => this;

            /// <summary>
            /// In this stub, every call returns the builder's single Notification, so later Set
            /// calls also change notifications already built; Android's Build makes a new
            /// Notification each time.
            /// </summary>
            public Notification Build() => _notification;
        }
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
        public string Description { get; set; }
    }

    public enum NotificationImportance
    {
        Unspecified = -1000,
        None = 0,
        Min = 1,
        Low = 2,
        Default = 3,
        High = 4,
        Max = 5,
    }

    public class NotificationManager : Java.Lang.Object
    {
        public void CreateNotificationChannel(NotificationChannel channel)
        {
        }

        /// <summary>
        /// In this stub, nothing is checked; Android refuses a notification built without a small
        /// icon with IllegalArgumentException.
        /// </summary>
        public void Notify(int id, Notification notification) => AndroidStub.Notifications.Post(id, notification, null);
    }

    public sealed class PendingIntent : Java.Lang.Object
    {
        readonly Intent _intent;

        PendingIntent(Intent intent)
        {
            _intent = new Intent(intent);
        }

        /// <summary>
        /// In this stub, the flags and request code are ignored and each call makes a new object;
        /// Android reuses a matching pending intent and applies the flags to it.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, int flags) => new PendingIntent(intent);

        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, int flags) => new PendingIntent(intent);

        public Intent Intent => _intent;
    }
}

namespace AndroidStub
{
    /// <summary>The notifications shown in the status bar, newest last.</summary>
    public static class Notifications
    {
        static readonly List<(int Id, Android.App.Notification Notification, Android.App.Service Foreground)> _shown
            = new List<(int, Android.App.Notification, Android.App.Service)>();

        public static IReadOnlyList<(int Id, Android.App.Notification Notification)> Shown
        {
            get
            {
                lock (_shown)
                    return _shown.Select(s => (s.Id, s.Notification)).ToList();
            }
        }

        internal static void Post(int id, Android.App.Notification notification, Android.App.Service foreground)
        {
            lock (_shown)
            {
                int index = _shown.FindIndex(s => s.Id == id);
                if (index >= 0)
                    _shown[index] = (id, notification, foreground ?? _shown[index].Foreground);
                else
                    _shown.Add((id, notification, foreground));
            }
        }

        internal static void RemoveForeground(Android.App.Service service)
        {
            lock (_shown)
                _shown.RemoveAll(s => s.Foreground == service);
        }

    }
}
