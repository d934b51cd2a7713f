/*
 * Listens for the system broadcast sent when a USB device is detached. When
 * AppManager.LastActivity is set, it copies the broadcast intent, redirects the copy to ARedirect
 * and starts that activity in a new task.
 */
using Android.App;
using Android.Content;

using MiniReader.Application;

namespace MiniReader.Activities
{
    /// <summary>
    /// Broadcast receivers
    /// 
    /// http://developer.android.com/reference/android/content/BroadcastReceiver.html#onReceive(android.content.Context, android.content.Intent)
    /// </summary>
    class Receivers
    {
        /// <summary>
        /// USB device detached module
        /// </summary>
        [BroadcastReceiver(Enabled = true),
        IntentFilter(new[] { global::Android.Hardware.Usb.UsbManager.ActionUsbDeviceDetached })]
        private class UsbDeviceDetachedReceiver : BroadcastReceiver
        {
            /// <summary>Logging tag</summary>
            private const string TAG = "UsbDeviceDetachedReceiver";

            /// <summary>
            /// Constructor
            /// </summary>
            public UsbDeviceDetachedReceiver() { }

            /// <summary>
            /// On Receive
            /// </summary>
            /// <param name="context">Context</param>
            /// <param name="intent">Intent</param>
            public override void OnReceive(Context context, Intent intent)
            {
                Logger.Debug(TAG, "OnReceive", "Begin", null);

                // When AppManager.LastActivity is null, the broadcast is ignored and no activity
                // is started.
                if (AppManager.LastActivity == null)
                {
                    return;
                }

                // http://developer.android.com/reference/android/content/Intent.html#FLAG_ACTIVITY_NEW_TASK
                Intent i = new Intent(intent);
                // The copy keeps the detach intent's action and extras; only the target component
                // is replaced.
                i.SetClass(context, typeof(ARedirect));
                // SetFlags replaces any copied flags. NewTask is required because a receiver's
                // context is not an activity.
                i.SetFlags(ActivityFlags.NewTask);
                context.StartActivity(i);
            }
        }
    }
}
