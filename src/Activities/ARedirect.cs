/*
 * Acts as the launcher and USB attach entry point, with no lasting screen of its own. HandleIntent
 * works out a RedirectReason from the incoming intent, refreshes DeviceManager when a USB device
 * is attached and tells the background service to connect or disconnect, then Redirect opens a
 * target activity. OnCreate and OnNewIntent both route through HandleIntent, because single-task
 * launch mode delivers repeat starts as new intents. OpenActivity finishes this activity after
 * each redirect.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Hardware.Usb;
using Android.Content;
using Android.Runtime;
using Android.Widget;

using MiniReader.Application;
using MiniReader.Services;
using MiniReader.Services.Background;
using MiniReader.Activities;

namespace MiniReader.Activities
{
    // Die Activity dient als Weiterleitung und wird ausgeführt, sobald ein USB Device angeschlossen wird. 
    // Sie leitet (in Abhängigkeit von der aktuellen Activity) an die jeweils passende Activity weiter.
    // Falls bereits eine Activity läuft, wird diese erneut gestartet.
    // Andernfalls wird auf die ASessionSelect-Activity weitergeleitet.

    [Android.App.Activity(MainLauncher = true, Label = "Orienteering", ScreenOrientation = Android.Content.PM.ScreenOrientation.Locked, LaunchMode = Android.Content.PM.LaunchMode.SingleTask, Icon = "@drawable/launcher_icon_orienteering")]
    [Android.App.IntentFilter(new[] { UsbManager.ActionUsbDeviceAttached }, Label = "Orienteering", Icon = "@drawable/launcher_icon_orienteering")]
    [Android.App.MetaData(UsbManager.ActionUsbDeviceAttached, Resource = "@xml/usb_device_filter")]
    public class ARedirect : ActivityBaseClass
    {
        const string TAG = nameof(ARedirect);
        // Unknown is the starting value when nothing in the intent matches, and Redirect sends it
        // to the default branch.
        enum RedirectReason { 
            Unknown = -1, 
            MainLauncher = 0, 
            DeviceAttached = 1, 
            DeviceDetached = 2, 
            NotificationClicked = 3
        }

        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            this.SetContentView(Resource.Layout.activity_aredirect);

            var buttonOpenApp = FindViewById<Button>(Resource.Id.btn_openApp);
            buttonOpenApp.Click += (object s, EventArgs e) => {
                OpenActivity(typeof(ASessionSelect));
            };
            HandleIntent(this.Intent);
        }

        protected override void OnNewIntent(Intent newIntent)
        {
            base.OnNewIntent(newIntent);
            HandleIntent(newIntent);
        }

        protected override void OnStop()
        {
            base.OnStop();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }

        private void HandleIntent(Intent newIntent)
        {
            Logger.LocalDebug(TAG, "HandleIntent", "");
            RedirectReason redirectReason = RedirectReason.Unknown;
            // The reason is set in a fixed order, where later checks overwrite earlier ones:
            // launcher action first, then a notification click, then a USB attach or detach.
            if (newIntent.Action != null &&
                newIntent.Action.Contains(Intent.ActionMain))
            {
                redirectReason = RedirectReason.MainLauncher;
            }

            if (newIntent.GetBooleanExtra("NOTIFICATION_CLICKED", false) == true)
            {
                // Removing the extra from the intent object keeps a later read of the same intent
                // from counting as another notification click.
                newIntent.RemoveExtra("NOTIFICATION_CLICKED");
                redirectReason = RedirectReason.NotificationClicked;
            }

            UsbDevice device = newIntent.GetParcelableExtra(UsbManager.ExtraDevice) as UsbDevice;
            if (device != null)
            {
                // The device extra is removed for the same reason, so the USB branch is taken once
                // per delivered intent.
                newIntent.RemoveExtra(UsbManager.ExtraDevice);
                if (newIntent.Action.Contains(UsbManager.ActionUsbDeviceAttached))
                {
                    Logger.Info(TAG, "HandleIntent", "USB device attached.",
                        new Dictionary<string, string>() { { newIntent.Action, device.DeviceName } });
                    redirectReason = RedirectReason.DeviceAttached;
                }
                if (newIntent.Action.Contains(UsbManager.ActionUsbDeviceDetached))
                {
                    Logger.Info(TAG, "HandleIntent", "USB device detached.",
                        new Dictionary<string, string>() { { newIntent.Action, device.DeviceName } });
                    redirectReason = RedirectReason.DeviceDetached;
                }
                // The decision uses the refreshed device list, not the event type. A detach while
                // another SportIdent device is still listed therefore connects again, and an
                // attach with no SportIdent device found disconnects.
                DeviceManager.UpdateDevicesList();
                if (DeviceManager.SportidentDevices.Length == 0)
                {
                    DisconnectCommunicationInService();
                }
                else
                {
                    StartServiceAndConnect();
                }
            }
            else if(redirectReason == RedirectReason.MainLauncher)
            {
                DeviceManager.UpdateDevicesList();
                if (DeviceManager.SportidentDevices.Length > 0)
                {
                    StartServiceAndConnect();
                }
            }
            Redirect(redirectReason);
        }

        // Connecting is always paired with starting the foreground service, and
        // DisconnectCommunicationInService pairs disconnecting with stopping it. Both send only
        // extras through BackgroundServiceHelper.StartService.
        private void StartServiceAndConnect()
        {
            Intent intent = new Intent();
            intent.PutExtra("CONNECT_USB_DEVICE_FLAG", true);
            intent.PutExtra("START_FOREGROUND_SERVICE_FLAG", true);
            BackgroundServiceHelper.StartService(this, intent);
        }

        private void DisconnectCommunicationInService()
        {
            Intent intent = new Intent();
            intent.PutExtra("DISCONNECT_USB_DEVICE_FLAG", true);
            intent.PutExtra("STOP_FOREGROUND_SERVICE_FLAG", true);
            BackgroundServiceHelper.StartService(this, intent);
        }

        // Finish after StartActivity removes this activity, so back navigation does not return to
        // the redirect screen.
        private void OpenActivity(Type type)
        {
            Intent intent = new Intent();
            intent.SetClass(BaseContext, type);
            intent.SetFlags(ActivityFlags.SingleTop);
            intent.SetFlags(ActivityFlags.ClearTop);
            StartActivity(intent);
            Finish();
        }

        private void Redirect(RedirectReason redirectReason)
        {
            // Attach and detach reopen AppManager.CurrentActivity, and a notification reopens
            // AppManager.LastActivity; if that activity is null, each falls back to
            // ASessionSelect. MainLauncher and Unknown always go to ASessionSelect.
            switch (redirectReason)
            {
                case RedirectReason.DeviceAttached:
                    if (AppManager.CurrentActivity == null)
                    {
                        OpenActivity(typeof(ASessionSelect));
                        break;
                    }
                    OpenActivity(AppManager.CurrentActivity);
                    break;
                case RedirectReason.DeviceDetached:
                    if (AppManager.CurrentActivity == null)
                    {
                        OpenActivity(typeof(ASessionSelect));
                        break;
                    }
                    OpenActivity(AppManager.CurrentActivity);
                    break;
                case RedirectReason.NotificationClicked:
                    if (AppManager.LastActivity == null)
                    {
                        OpenActivity(typeof(ASessionSelect));
                        break;
                    }
                    OpenActivity(AppManager.LastActivity);
                    break;
                default:
                    OpenActivity(typeof(ASessionSelect));
                    break;
            }
            
        }
    }
}
