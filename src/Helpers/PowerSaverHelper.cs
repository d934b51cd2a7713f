using Android;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.Content;

namespace MiniReader.Helpers
{
	/// <summary>
	/// Class for dealing with PowerSaving, including battery optimization whitelisting (for Bluetooth LE communication).
	/// </summary>
	internal static class PowerSaverHelper
	{
		/// <summary>
		/// Doze states apply from API 23. API 21 and 22 are reported as unknown rather than as
		/// normal.
		/// </summary>
		public enum DozeState
		{
			NORMAL_INTERACTIVE,  // normal state, doze off and app not in idle, but device is on (awake), and app will be operational
			DOZE_TURNED_ON_IDLE, // doze turned on, devices is still on (awake), but app is in idle and operations might be blocked
			NORMAL_NON_INTERACTIVE, // sleep, doze off and app in idle, device not interactive (since screen is off)
			ERROR_GETTING_STATE,
			IRRELEVANT_OLD_ANDROID_API, // Android API level < 21 => no Doze exists => Doze and idle irrelevant
			UNKNOWN_TOO_OLD_ANDROID_API_FOR_CHECKING, // Android API level 21, but cannot check for Doze and battery optimization (allowed in Android API till level 22).
		}
		
		public enum PowerSaveState
		{
			ON, // Power save is turned on
			OFF, // Power save is turned off
			ERROR_GETTING_STATE,
			IRRELEVANT_OLD_ANDROID_API, // Android API level < 21 => no Power Save exists
		}
		
		public enum WhiteListedInBatteryOptimizations
		{
			WHITE_LISTED, // Battery optimization is turned off, meaning white-listed (permitted) for this app
			NOT_WHITE_LISTED, // Battery optimization is turned ON => not white-listed (not permitted) for this app
			ERROR_GETTING_STATE,
			UNKNOWN_TOO_OLD_ANDROID_API_FOR_CHECKING, // Android API level 21, but cannot check for Doze and battery optimization (allowed in Android API till level 22).
			IRRELEVANT_OLD_ANDROID_API, // Android API level < 21 => no Doze exists => Doze and idle irrelevant
		}

		public static DozeState GetDozeState(Context context)
		{
			if ((int)Build.VERSION.SdkInt < 21)
			{
				return DozeState.IRRELEVANT_OLD_ANDROID_API;
			}

			// IsDeviceIdleMode only exists from API 23, so the state is not queried below that
			// level.
			if ((int)Build.VERSION.SdkInt < 23)
			{
				return DozeState.UNKNOWN_TOO_OLD_ANDROID_API_FOR_CHECKING;
			}

			var pm = (PowerManager) context.GetSystemService(Context.PowerService);
			if (pm == null)
			{
				return DozeState.ERROR_GETTING_STATE;
			}
			
			// Idle mode is tested first, so a device in doze is reported as DOZE_TURNED_ON_IDLE
			// whether or not it is interactive.
			return pm.IsDeviceIdleMode ? 
				DozeState.DOZE_TURNED_ON_IDLE : 
				pm.IsInteractive ? 
					DozeState.NORMAL_INTERACTIVE : 
					DozeState.NORMAL_NON_INTERACTIVE;
		}

		public static PowerSaveState GetPowerSaveState(Context context)
		{
			if ((int)Build.VERSION.SdkInt < 21)
			{
				return PowerSaveState.IRRELEVANT_OLD_ANDROID_API;
			}
			
			var pm = (PowerManager) context.GetSystemService(Context.PowerService);
			if (pm == null)
			{
				return PowerSaveState.ERROR_GETTING_STATE;
			}
			
			// IsPowerSaveMode exists from API 21, so this method needs no API 23 check.
			return pm.IsPowerSaveMode ? PowerSaveState.ON : PowerSaveState.OFF;
		}

		/// <summary>
		/// Checks if the application is white-listed to bypass battery optimization (permitted to run in the background)
		/// </summary>
		/// <param name="context">The context (such as Activity) that the check withing is performed</param>
		/// <param name="packageName">The name of the package to be checked, typically the current package's name</param>
		/// <returns>enum indicating if it white-listed, not, or error</returns>
		public static WhiteListedInBatteryOptimizations GetIfAppIsWhiteListedFromBatteryOptimizations(Context context, string packageName)
		{
			if ((int)Build.VERSION.SdkInt < 21)
			{
				return WhiteListedInBatteryOptimizations.IRRELEVANT_OLD_ANDROID_API;
			}
            // IsIgnoringBatteryOptimizations exists only from API 23.
            if ((int)Build.VERSION.SdkInt < 23)
            {
				return WhiteListedInBatteryOptimizations.UNKNOWN_TOO_OLD_ANDROID_API_FOR_CHECKING;
			}

			var pm = (PowerManager) context.GetSystemService(Context.PowerService);
			if (pm == null)
			{
				return WhiteListedInBatteryOptimizations.ERROR_GETTING_STATE;
			}

			return pm.IsIgnoringBatteryOptimizations(packageName) ? 
				WhiteListedInBatteryOptimizations.WHITE_LISTED : 
				WhiteListedInBatteryOptimizations.NOT_WHITE_LISTED;
		}

		/// <summary>
		/// Returns an app specific intent for whitelisting in battery optimization, to be started with startActivity.
		/// </summary>
		/// <param name="packageName">Package name of current Android context</param>
		/// <returns>Intent for whitelisting</returns>
		public static Intent IntentForRequestIgnoreBatteryOptimizations(string packageName)
		{
			// The "package:" data URI tells the system which app the request dialog is for.
			return new Intent(Android.Provider.Settings.ActionRequestIgnoreBatteryOptimizations)
				.SetData(Uri.Parse("package:" + packageName));
		}

		/// <summary>
		/// Returns an Intent for going to Battery Optimization Settings (to turn them off for current package)
		/// </summary>
		/// <returns>Intent for going to settings</returns>
		public static Intent IntentForGotoBatteryOptimizationSettings()
		{
			return new Intent(Android.Provider.Settings.ActionIgnoreBatteryOptimizationSettings);
		}

		/// <summary>
		/// Conditionally returns a white-listing intent related to battery optimization, if needed on Android version
		/// and app needs it (prohibiting usb or BLE GATT services in the background).  Will be null if not needed.
		/// </summary>
		/// <param name="context">Can be an Activity or just App Context, used for checking state and not expanded.</param>
		/// <param name="packageName">Package name of current Android context</param>
		/// <param name="alsoWhenWhiteListed">If true, also return intent for settings if already white listed</param>
		/// <returns>Intent for whitelisting or battery optimization settings to be started with startActivity, or null if
		///          optimization white-listing not needed on current platform.</returns>
		public static Intent PrepareIntentForWhiteListingOfBatteryOptimization(Context context, string packageName, bool alsoWhenWhiteListed)
		{
			if ((int) Build.VERSION.SdkInt < 21)
			{
				return null;
			}

			// Optimization white-listing if requires permission, so check that
			const string permission = Manifest.Permission.RequestIgnoreBatteryOptimizations;
			// Without the manifest permission, the request intent would not be honoured, so null
			// is returned and no prompt is shown.
			if (ContextCompat.CheckSelfPermission(context, permission) == Permission.Denied)
			{
				return null;
			}

			var whiteListState = GetIfAppIsWhiteListedFromBatteryOptimizations(context, packageName);
			Intent intent = null;

			// Only NOT_WHITE_LISTED always yields an intent. WHITE_LISTED yields the settings
			// intent only when alsoWhenWhiteListed is set. Every other state returns null.
			switch (whiteListState)
			{
				case WhiteListedInBatteryOptimizations.WHITE_LISTED:
					if (alsoWhenWhiteListed)
					{
						intent = IntentForGotoBatteryOptimizationSettings();
					}
					break;
				
				case WhiteListedInBatteryOptimizations.NOT_WHITE_LISTED:
					intent = IntentForRequestIgnoreBatteryOptimizations(packageName);
					break;
				
				case WhiteListedInBatteryOptimizations.ERROR_GETTING_STATE:
					// no-op
					break;
				
				case WhiteListedInBatteryOptimizations.UNKNOWN_TOO_OLD_ANDROID_API_FOR_CHECKING:
					// no-op
					break;
				
				case WhiteListedInBatteryOptimizations.IRRELEVANT_OLD_ANDROID_API:
					// no-op
					break;
			}
			
			return intent;
		}

		/// <summary>
		/// Registers a receiver of Power Save, but only on API21+, since it was not supported on lower versions.
		/// API 21 or 22 does not allow White-listing, hence API 23+ is neeed for allowing that feature, typically
		/// used in combination with the Power Save registration.
		/// </summary>
		/// <param name="context">Typically an Activity</param>
		/// <param name="receiver">The Android BroadcastReceiver that for exapmle will refresh connection when being deactivated, if usb or BLE GATT is in use</param>
		/// <returns>True if supported by current Android and registered</returns>
		public static bool RegisterPowerSaveReceiver(Context context, BroadcastReceiver receiver)
		{
			// Registration is skipped below API 21, and ActionDeviceIdleModeChanged is added only
			// from API 23. The caller gets false and should not unregister the receiver.
			if ((int) Build.VERSION.SdkInt < 21)
			{
				return false;
			}
			var intentFilter = new IntentFilter();
			// Power save registration is only supported on API21+, so no need to check this presupposition
			intentFilter.AddAction(PowerManager.ActionPowerSaveModeChanged);
			if ((int) Build.VERSION.SdkInt >= 23)
			{
				intentFilter.AddAction(PowerManager.ActionDeviceIdleModeChanged);
			}
			// The receiver stays registered on this context until the caller unregisters it.
			context.RegisterReceiver(receiver, intentFilter);
			return true;
		}
	}
}
