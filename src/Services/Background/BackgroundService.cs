/*
 * Android service that owns the communication, upload and card-saving extensions and drives them
 * from intent extras. Both OnStartCommand and OnBind pass an intent that has extras to
 * HandleExtras, which reads boolean flags in a fixed order: start foreground, connect USB devices,
 * disconnect, readout or autosend mode, stop foreground, stop the service. Binding returns a
 * binder that hands out this instance, which is how clients reach the extensions. Foreground mode
 * shows a notification built by GetNotification, and UpdateNotification reposts it under the same
 * id while IsForeground is set. When the task is removed, devices are disconnected and the service
 * stops itself.
 */
using System.Diagnostics;
using Android.App;
using Android.Content;
using Android.Hardware.Usb;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Widget;
using App = MiniReader.Application;
using MiniReader.Activities;
using MiniReader.Services.Background;
using System;


namespace MiniReader.Services.Background
{
	/// <summary>
	/// Exported = false keeps other apps from starting or binding this service.
	/// </summary>
	[Service(Exported = false)]
	[IntentFilter(new[] { "com.sportident.apps.mobilereader.BackgroundService" })]

	public class BackgroundService : Service
	{
		const string TAG = "BackgroundService";
		// Set by StartForeground and cleared by StopForeground and by every start command;
		// UpdateNotification does nothing while it is false.
		public bool IsForeground
		{
			get;
			private set;
		}

		//--------------------------------
		// Flags:
		//--------------------------------

		public const string START_FOREGROUND_SERVICE_FLAG = "START_FOREGROUND_SERVICE_FLAG";
		public const string STOP_FOREGROUND_SERVICE_FLAG = "STOP_FOREGROUND_SERVICE_FLAG";
		public const string CONNECT_USB_DEVICE_FLAG_NOTOVERRIDEEXISTING = "CONNECT_USB_DEVICE_FLAG_NOTOVERRIDEEXISTING";
		public const string CONNECT_USB_DEVICE_FLAG = "CONNECT_USB_DEVICE_FLAG";
		public const string DISCONNECT_USB_DEVICE_FLAG = "DISCONNECT_USB_DEVICE_FLAG";
		public const string CHANGE_DEVICE_OPERATING_MODE_READOUT_FLAG = "CHANGE_DEVICE_OPERATING_MODE_READOUT_FLAG";
		public const string CHANGE_DEVICE_OPERATING_MODE_AUTOSEND_FLAG = "CHANGE_DEVICE_OPERATING_MODE_AUTOSEND_FLAG";
		public const string STOP_SERVICE_FLAG = "STOP_SERVICE_FLAG";
		// Set to true on the intent that tapping the notification launches.
		public const string NOTIFICATION_CLICKED = "NOTIFICATION_CLICKED";
		// Shared by StartForeground and UpdateNotification, so an update replaces the foreground
		// notification instead of adding a second one.
		public const int NOTIFICATION_ID = 1;
		// Used both when creating the channel and in the API 26+ builder; the two must match.
		public const string CHANNEL_ID = "Device_Channel_1";

		//--------------------------------
		// Extensions:
		//--------------------------------

		public CommunicationExtension CommunicationExtension { get; set; }

		public UploadInBackgroundExtension UploadInBackgroundExtension { get; set; }

		public SavingCardDataExtension SavingCardDataExtension { get; set; }

		//--------------------------------
		// Things you don´t have to change:
		//--------------------------------

		BackgroundServiceBinder _binder;
		// Created on the thread running the lifecycle callbacks, Android's main thread, so
		// ShowToast can be called from worker threads; it is null until OnStartCommand or OnBind
		// has run.
		Handler _handler;
		/*	Only one channel can be created and it cannot be changed after creation.
			Use this if you do not have an update progress.
			https://developer.android.com/reference/android/app/NotificationChannel.html
		*/
		NotificationChannel _deviceNotificationChannel;

		public BackgroundService()
		{
			// The extensions exist from construction on, before OnCreate or any intent is handled;
			// the communication extension receives this service.
			CommunicationExtension = new CommunicationExtension(this);
			UploadInBackgroundExtension = new UploadInBackgroundExtension();
			SavingCardDataExtension = new SavingCardDataExtension();
		}

		public override void OnCreate()
		{
			base.OnCreate();
		}

		[return: GeneratedEnum]
		public override StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId)
		{
			App.Logger.Debug(TAG, nameof(OnStartCommand), $"Begin");
			base.OnStartCommand(intent, flags, startId);

			// Every start command resets IsForeground, even while a foreground notification is
			// showing; HandleExtras sets it again if the start-foreground flag is present.
			IsForeground = false;
			_handler = new Handler();

			// An intent without extras only resets state; no flag is handled.
			if (intent.Extras != null)
			{
				HandleExtras(intent);
			}

			// NotSticky: if the system kills the service, it is not recreated until another start
			// request arrives.
			return StartCommandResult.NotSticky;
		}

		public override IBinder OnBind(Intent intent)
		{
			App.Logger.Debug(TAG, nameof(OnBind), $"Begin");
			// Existing handler and binder are reused, so every client binding to this instance
			// receives the same binder object.
			this._handler = this._handler ?? new Handler();
			this._binder = this._binder ?? new BackgroundServiceBinder(this);

			// Extras on a bind intent are handled like start extras, which lets a binding client
			// trigger connects or mode changes.
			if (intent.Extras != null)
			{
				HandleExtras(intent);
			}

			return this._binder;
		}

		public override bool OnUnbind(Intent intent)
		{
			App.Logger.Debug(TAG, nameof(OnUnbind), $"Begin");
			return base.OnUnbind(intent);
		}

		public override void OnRebind(Intent intent)
		{
			App.Logger.Debug(TAG, nameof(OnRebind), $"Begin");
			base.OnRebind(intent);
		}

		public override void OnDestroy()
		{
			App.Logger.Debug(TAG, nameof(OnDestroy), $"Begin");
			base.OnDestroy();
		}

		public override void OnTaskRemoved(Intent rootIntent)
		{
			
			App.Logger.LocalDebug(TAG, nameof(OnTaskRemoved), "");
			App.AppManager.LastActivity = null;

			// Runs when the user removes the app task; devices are disconnected before the service
			// stops itself.
			CommunicationExtension.DisconnectAll();
			StopSelf();

			base.OnTaskRemoved(rootIntent);
		}

		//--------------------------------
		// Other Methods:
		//--------------------------------

		public void ShowToast(string text)
		{
			// Toast.MakeText needs a looper thread, so the toast is posted to the handler instead
			// of being shown on the caller's thread.
			this._handler.Post(() =>
				Toast.MakeText(this, text, ToastLength.Short).Show());
		}

		public void StartForeground()
		{
			App.Logger.Debug(TAG, nameof(StartForeground), $"Begin");
			// Moves the service to the foreground with fixed placeholder text; later text changes
			// go through UpdateNotification.
			Notification notification = GetNotification("service started", "...");
			StartForeground(NOTIFICATION_ID, notification);
			IsForeground = true;
		}

		public void UpdateNotification(string update, string message, NotificationImportance notificationImportance = NotificationImportance.Low)
		{
			// Before StartForeground or after StopForeground, no notification is posted.
			if (!IsForeground)
			{
				return;
			}

			Notification notification = GetNotification(update, message);
			NotificationManager notificationManager = (NotificationManager)GetSystemService(NotificationService);

			// GetNotification, called just above, already builds the channel with Low importance
			// if none exists, so the channel held in _deviceNotificationChannel is reused here.
			if ((int)Android.OS.Build.VERSION.SdkInt >= 26)
			{
				if (_deviceNotificationChannel == null)
				{
					_deviceNotificationChannel = GetNewNotificationChannel(notificationImportance);
				}

				notificationManager.CreateNotificationChannel(_deviceNotificationChannel);
			}

			notificationManager.Notify(NOTIFICATION_ID, notification);
		}

		public void StopForeground()
		{

			App.Logger.Debug(TAG, nameof(StopForeground), $"Begin");

			// true also removes the notification when leaving the foreground.
			StopForeground(true);
			IsForeground = false;
		}

		//--------------------------------
		// Private Methods:
		//--------------------------------

		protected void HandleExtras(Intent intent)
		{
			// Flags are checked in this order, so one intent can, for example, start the
			// foreground, connect USB devices and switch to readout mode in one pass, and a stop
			// flag in the same intent is handled last.
			if (intent.GetBooleanExtra(START_FOREGROUND_SERVICE_FLAG, false))
			{
				StartForeground();
			}
			if (intent.GetBooleanExtra(CONNECT_USB_DEVICE_FLAG, false))
			{
				UsbManager usbManager = GetSystemService(UsbService) as UsbManager;
				CommunicationExtension.ConnectNewDevices(usbManager);
			}
			if (intent.GetBooleanExtra(DISCONNECT_USB_DEVICE_FLAG, false))
			{
				CommunicationExtension.DisconnectAll();
			}
			if (intent.GetBooleanExtra(CHANGE_DEVICE_OPERATING_MODE_READOUT_FLAG, false))
			{
				CommunicationExtension.ChangeDeviceOperatingMode(CommunicationExtension.CommunicationMode.ReadCards);
			}
			if (intent.GetBooleanExtra(CHANGE_DEVICE_OPERATING_MODE_AUTOSEND_FLAG, false))
			{
				CommunicationExtension.ChangeDeviceOperatingMode(CommunicationExtension.CommunicationMode.ReceiveAutosend);
			}
			if (intent.GetBooleanExtra(STOP_FOREGROUND_SERVICE_FLAG, false))
			{
				StopForeground();
			}
			if (intent.GetBooleanExtra(STOP_SERVICE_FLAG, false))
			{
				StopSelf();
			}
		}

		NotificationChannel GetNewNotificationChannel(NotificationImportance notificationImportance)
		{
			// The name and description are what the system settings show for this channel.
			var mChannel = new NotificationChannel(CHANNEL_ID, "Device Information",
				notificationImportance);
			mChannel.Description = "Showes Information about SI-Device.";
			return mChannel;
		}

		Notification GetNotification(string update, string message)
		{
			// When the user clicks the notification, the user is taken to an activity
			Intent notificationIntent = new Intent(this, typeof(ARedirect));
			// Lets the launched activity tell a notification tap from other starts.
			notificationIntent.PutExtra(NOTIFICATION_CLICKED, true);
			// Request code 0 and flags 0; every notification built here uses an equal intent and
			// so shares one pending intent.
			PendingIntent pendingIntent = PendingIntent.GetActivity(this, 0, notificationIntent, 0);

			var smallIcon = Resource.Drawable.si_syst_box_notification_small;
			/*
			If you publish your app with a target API level of 25 or lower, 
			you can continue to use the createNotification() method to create your notifications, 
			even on devices that run Android 8.0 (API level 26) or higher. 
			You must, however, migrate to the new API to make use of new notification features.
			https://developer.android.com/guide/topics/ui/notifiers/notifications

			When you release your product at the Google play store, only target versions 26 or higher will be accepted for new apps.
			*/
			if ((int)Build.VERSION.SdkInt >= 26)
			{
				// The channel is built lazily with Low importance and registered before the
				// builder references CHANNEL_ID.
				if (_deviceNotificationChannel == null)
				{
					_deviceNotificationChannel = GetNewNotificationChannel(NotificationImportance.Low);
				}
				var notificationManager = (NotificationManager)GetSystemService(NotificationService);
				notificationManager.CreateNotificationChannel(_deviceNotificationChannel);
				var notification = new Notification.Builder(this, CHANNEL_ID)
								.SetContentTitle(App.AppManager.AppTitle)
								.SetContentText(message)
								.SetSmallIcon(smallIcon)
								.SetContentIntent(pendingIntent)
								.SetTicker(update)
								.Build();
				return notification;
			}
			else
			{
				// Below API 26 there are no channels, so the compat builder is used without one.
				var notification = new NotificationCompat.Builder(this)
								.SetContentTitle(App.AppManager.AppTitle)
								.SetContentText(message)
								.SetSmallIcon(smallIcon)
								.SetContentIntent(pendingIntent)
								.SetTicker(update)
								.Build();
				return notification;
			}
		}
	}

	/// <summary>
	/// Returned from OnBind; BackgroundServiceHelper casts the received IBinder to this type to
	/// reach the service instance directly, which only works for a client in the same process.
	/// </summary>
	class BackgroundServiceBinder : Binder
	{
		BackgroundService _service;

		public BackgroundServiceBinder(BackgroundService service)
		{
			_service = service;
		}

		public BackgroundService GetService()
		{
			return _service;
		}
	}
}
