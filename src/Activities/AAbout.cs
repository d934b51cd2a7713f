/*
 * Shows an about screen whose static sections are filled once in OnCreate: the app title and a
 * variant-specific description, the version string, optional translator credits and imprint links.
 * It also keeps a device-information panel current while the activity is visible.
 * RefreshDeviceInformation reads the device list from the background service's
 * CommunicationExtension and hands it to ShowDeviceDetails, which formats it and writes it to the
 * panel on the UI thread. OnResume subscribes to the extension's SetupStateChanged event and
 * OnPause removes it, so setup changes redraw the panel only while the activity is in the
 * foreground.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using MiniReader.Application;
using MiniReader.Helpers;
using MiniReader.Services;
using MiniReader.Services.Background;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Text.Method;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace MiniReader.Activities
{
  /// <summary>
  /// The activity is launched as a single task with locked orientation, so starting it again from
  /// its own menu brings the existing instance forward instead of stacking a new copy.
  /// </summary>
  [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "OK.")]
  [Activity(Label = "@string/aa_title",
            ScreenOrientation = ScreenOrientation.Locked,
            LaunchMode = LaunchMode.SingleTask)]
  public class AAbout : ActivityBaseClassWithService
  {
    /// <summary>
    /// Used as the log tag for the warnings written when building links or device texts fails.
    /// </summary>
    private const string TAG = nameof(AAbout);

    /// <summary>
    /// Kept in a field so its visibility can be changed after the click handler is attached.
    /// </summary>
    private Button _btn_showAppIntro;


    protected override void OnCreate(Bundle savedInstanceState)
    {
      // The theme must be set before the layout is inflated so the inflated views use it; the
      // no-action-bar theme leaves room for the toolbar installed as support action bar below.
      SetTheme(Resource.Style.AppTheme_NoActionBar);

      // RefreshDeviceInformation is registered with the base class under its OnStart/OnStop
      // subscription type before base.OnCreate runs; null and false are passed as the remaining
      // arguments.
      SetupLifecycleActions(ActivityBaseClassWithService.SubscribeType.OnStartOnStop,
                            () => RefreshDeviceInformation(),
                            null,
                            false);
      
      base.OnCreate(savedInstanceState);

      // The layout must be set before InitializeUi, because every section looks up its views with
      // FindViewById.
      SetContentView(Resource.Layout.activity_about);

      // Enable the [Home] item on the menu bar to allow the user to navigate back
      // via the left-arrow symbol in the UI.
      Android.Support.V7.Widget.Toolbar toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
      SetSupportActionBar(toolbar);
      // Home-as-up makes the toolbar arrow arrive in OnOptionsItemSelected as
      // Android.Resource.Id.Home, which is routed to OnBackPressed there.
      SupportActionBar.SetDisplayHomeAsUpEnabled(true);
      SupportActionBar.SetDisplayShowHomeEnabled(true);

      InitializeUi();
    }

    protected override void OnResume()
    {
      base.OnResume();

      RefreshDebugLogView();

      // Subscribing before the refresh means a setup change that happens right after the device
      // list is read still triggers another redraw.
      SubscribeToSetupStateChangedEvent();
      RefreshDeviceInformation();
    }

    protected override void OnPause()
    {
      base.OnPause();

      // Paired with the subscription in OnResume; if the service extension is not reachable,
      // nothing is removed.
      UnsubscribeFromSetupStateChangedEvent();
    }

    protected override void OnStop()
    {
      base.OnStop();
      
      // Do not call SubscribeToSetupStateChangedEvent here, because we only
      // want changes made while the app is actually in the foreground to trigger an update.
    }
    
    
    public override bool OnCreateOptionsMenu(IMenu menu)
    {
      // Inflates the shared menu that also lists user account, settings and about.
      MenuInflater.Inflate(Resource.Menu.activity_base_class_menu, menu);
      return base.OnCreateOptionsMenu(menu);
    }

    /// <summary>
    /// Each navigation item starts its target activity through an explicit intent built on
    /// BaseContext.
    /// </summary>
    public override bool OnOptionsItemSelected(IMenuItem item)
    {
      switch (item.ItemId)
      {                                          
        case Resource.Id.mnu_user_account:                                                     
          Intent intentStart = new Intent();
          intentStart.SetClass(this.BaseContext, typeof(AUserAccount));
          StartActivity(intentStart);	                                                                  
          break;
        case Resource.Id.mnu_settings:
          Intent intentStart2 = new Intent();
          intentStart2.SetClass(this.BaseContext, typeof(ASettings));
          StartActivity(intentStart2);
          break;
        case Resource.Id.mnu_about:
          Intent intentStart3 = new Intent();
          // This targets the same activity; with the single-task launch mode the running instance
          // is reused.
          intentStart3.SetClass(this.BaseContext, typeof(AAbout));
          StartActivity(intentStart3);
          break;
        case Android.Resource.Id.Home:	
          OnBackPressed();	
          break;
        case Resource.Id.mnu_show_user_guide:                                   
          break;
        case Resource.Id.mnu_troubleshooting_guide:                                   
          break;
      }

      // The base result is returned for every item, including the ones already handled above.
      return base.OnOptionsItemSelected(item);
    }

    private void _btn_showAppIntro_Click(object sender, EventArgs e)
    {
      ShowAppIntro();
    }

    private void _btn_clearDebugLog_Click(object sender, EventArgs e)
    {
    }

    private void _btn_refreshDebugLog_Click(object sender, EventArgs e)
    {
      RefreshDebugLogView();
    }

    private void CommunicationExtension_SetupStateChanged(object sender, CommunicationExtension.SetupStateChangedEventArgs e)
    {
      // The refresh ends in ShowDeviceDetails, which posts to the UI thread, so this handler works
      // on whatever thread raises the event.
      RefreshDeviceInformation();
    }

    private void InitializeUi()
    {
      // Each section only touches its own views, so the order of these calls does not change the
      // result.
      InitializeUiIntroductionSection();
      InitializeUiDebugLogSection();
      InitializeUiVersionSection();
      InitializeUiTranslationSection();
      InitializeUiImprintSection();
    }

    private void InitializeUiIntroductionSection()
    {
      // Texts > Introduction section

      string titleText = string.Format(Resources.GetString(Resource.String.aa_str_title),
                                       AppManager.AppTitle);

      string descriptionText = Resources.GetString(Resource.String.aa_str_app_description);
      // Variants other than these two keep the generic description, which is not formatted with
      // the app title.
      switch (AppManager.AppVariant)
      {
        case AppVariant.MobileReader:
          descriptionText = string.Format(Resources.GetString(Resource.String.aa_str_app_description_mobile_reader),
                                          AppManager.AppTitle);
          break;
        case AppVariant.Orienteering:
          descriptionText = string.Format(Resources.GetString(Resource.String.aa_str_app_description_orienteering),
                                          AppManager.AppTitle);
          break;
      }

      FindViewById<TextView>(Resource.Id.tv_app_title).Text = titleText;
      FindViewById<TextView>(Resource.Id.tv_app_description).Text = descriptionText;

      // The button is only switched to Visible for the Orienteering variant below; other variants
      // keep the visibility set in the layout.
      _btn_showAppIntro = FindViewById<Button>(Resource.Id.btn_app_intro);
      _btn_showAppIntro.Click += _btn_showAppIntro_Click;

      // Buttons

      if (AppManager.AppVariant == AppVariant.Orienteering)
      {
        // The app introduction slider is only included on the Orienteering version so far.
        _btn_showAppIntro.Visibility = ViewStates.Visible;
      }
    }

    private void InitializeUiDebugLogSection()
    {
      // Nothing to do so far
    }

    private void InitializeUiVersionSection()
    {
      TextView tv_appTitle = FindViewById<TextView>(Resource.Id.tv_appTitle);
      TextView tv_appVersion = FindViewById<TextView>(Resource.Id.tv_appVersion);

      tv_appTitle.Text = AppManager.AppTitle;
      tv_appVersion.Text = GetVersionString();
    }

    /// <summary>
    /// Creates a string like "3.0.8 (R123)" or "3.0.8-test (R123)" or "3.0.8-dev-arm64".
    /// </summary>
    private string GetVersionString()
    {
      // For example, a release name "3.0.8" with code 123 gives "3.0.8 (R123)" for the
      // Orienteering or MobileReader variant and "3.0.8-test (R123)" for any other variant. A name
      // containing "-dev" on a 64-bit device gives "3.0.8-dev-arm64", and dev builds never show
      // the code.
      string versionName = AppManager.VersionName;
      string versionCode = AppManager.VersionCode.ToString();
      string displayedVersionString = versionName;

      // The check is case-sensitive, so only the exact "-dev" marker selects the dev format.
      if (versionName.Contains("-dev"))
      {
        if (AndroidHelper.IsUsing64BitArchitecture())
        {
          displayedVersionString += "-arm64";
        }
      }
      else
      {
        if (AppManager.AppVariant != AppVariant.Orienteering &&
            AppManager.AppVariant != AppVariant.MobileReader)
        {
          displayedVersionString += "-test";
        }

        displayedVersionString += " (R" + versionCode + ")";
      }

      return displayedVersionString;
    }

    /// <summary>
    /// If available, shows the name and email address of the translator.
    /// </summary>
    private void InitializeUiTranslationSection()
    {
      LinearLayout ll_translatedByMain = FindViewById<LinearLayout>(Resource.Id.ll_translatedByName);
      LinearLayout ll_translatedByLanguageAndVersion = FindViewById<LinearLayout>(Resource.Id.ll_translatedByLanguageAndVersion);
      TextView tv_translatedByName = FindViewById<TextView>(Resource.Id.tv_translatedByName);
      TextView tv_translatedByEmailAddress = FindViewById<TextView>(Resource.Id.tv_translatedByEmailAddress);
      
      string languageAndVersion = Resources.GetString(Resource.String.aa_str_translatedByLanguageAndVersion);
      string translatorName = Resources.GetString(Resource.String.aa_str_translatedByName);
      string translatorEmailAddress = Resources.GetString(Resource.String.aa_str_translatedByEmailAddress);

      // Untranslated resources still hold their placeholder text; these checks turn such values
      // into empty strings so the section can be hidden below. Real values are trimmed.
      languageAndVersion = languageAndVersion.Contains("[{") ? string.Empty : languageAndVersion.Trim();
      translatorName = translatorName == "[Translator's name]" ? string.Empty : translatorName.Trim();
      translatorEmailAddress = translatorEmailAddress == "[Translator's email address]" ? string.Empty : translatorEmailAddress.Trim();

      // A name containing a URL-like fragment is dropped entirely, not cleaned.
      if (translatorName.Contains("http://") ||
          translatorName.Contains("https://") ||
          translatorName.Contains("www."))
      {
        // Malicious translation (did not work anyway when tested without this)
        translatorName = "";
      }

      
      // The email must also contain "@"; an empty address fails that test and simply stays empty.
      if (translatorEmailAddress.Contains("http://") ||
          translatorEmailAddress.Contains("https://") ||
          translatorEmailAddress.Contains("www.") ||
          !translatorEmailAddress.Contains("@"))
      {
        // Malicious translation (did not work anyway when tested without this)
        translatorEmailAddress = "";
      }

      
      // Hide the surrounding layouts and quit early
      // if no translation is available.
      if (languageAndVersion == string.Empty ||
          (translatorName == string.Empty && translatorEmailAddress == string.Empty))
      {
        // Both conditions are needed: a language line alone, or a name without a language line, is
        // not shown.
        ll_translatedByLanguageAndVersion.Visibility = ViewStates.Gone;
        ll_translatedByMain.Visibility = ViewStates.Gone;
        return;
      }

      // At this point, we know that at least some translator information is available.
      ll_translatedByLanguageAndVersion.Visibility = ViewStates.Visible;
      // From here on the language line exists and at least one of name or email is non-empty; each
      // of those is shown or hidden on its own.
      ll_translatedByMain.Visibility = ViewStates.Visible;

      if (translatorName == "")
      {
        tv_translatedByName.Visibility = ViewStates.Gone;
      }
      else
      {
        tv_translatedByName.Text = translatorName;
        tv_translatedByName.Visibility = ViewStates.Visible;
      }

      if (translatorEmailAddress == "")
      {
        tv_translatedByEmailAddress.Visibility = ViewStates.Gone;
        // Returning here skips building the mailto link for a missing address.
        return;
      }

      try
      {
        // The mailto link uses the address both as target and as visible text.
        tv_translatedByEmailAddress.TextFormatted = AndroidHelper.GetFormattedTextLink($"mailto:{translatorEmailAddress}", translatorEmailAddress);
        // Without LinkMovementMethod the formatted link would be displayed but taps on it would
        // not open it.
        tv_translatedByEmailAddress.MovementMethod = LinkMovementMethod.Instance;

        // Visibility is switched on only after the link and movement method are set, so an
        // exception thrown by the link helper skips it.
        tv_translatedByEmailAddress.Visibility = ViewStates.Visible;
      }
      catch 
      {
        // Sometimes malicious texts may throw an ArgumentException.
      }
    }

    private void InitializeUiImprintSection()
    {
      // These imprint values are fixed in code. The last three are passed to the localized
      // disclosure format as arguments 0, 1 and 2 in this order.
      string sportIdentAddress = "Example Devices Ltd. \nMain Street 1\n12345 Sampletown\nCountry";
      string companyCeo = "Jane Doe";
      string registerCourt = "Registry Court Sampletown HRB 000000";
      string taxIdentificationNumber = "XX000000000";
      
      FindViewById<TextView>(Resource.Id.tv_sportident_address).Text = sportIdentAddress;
      FindViewById<TextView>(Resource.Id.tv_professionalDisclosure).Text = string.Format(Resources.GetString(Resource.String.aa_str_professionalDisclosure),
                                                                                         companyCeo, registerCourt, taxIdentificationNumber);

      // All four links share one try block, so the first failure logs a warning and leaves the
      // remaining links unset.
      try
      {
        // Helper for creating links in TextViews, see
        // http://stackoverflow.com/questions/10989567/open-an-url-in-the-browser-with-a-button-click

        FindViewById<TextView>(Resource.Id.tv_website).TextFormatted = AndroidHelper.GetFormattedTextLink("https://www.vendor.example", "www.vendor.example");
        FindViewById<TextView>(Resource.Id.tv_website).MovementMethod = LinkMovementMethod.Instance;

        FindViewById<TextView>(Resource.Id.tv_email).TextFormatted = AndroidHelper.GetFormattedTextLink("mailto:support@vendor.example", "support@vendor.example");
        FindViewById<TextView>(Resource.Id.tv_email).MovementMethod = LinkMovementMethod.Instance;

        FindViewById<TextView>(Resource.Id.tv_legalInformation).TextFormatted = AndroidHelper.GetFormattedTextLink("https://www.vendor.example/legal-information.html",
                                                                                                                   Resources.GetString(Resource.String.aa_str_legalInformation));
        FindViewById<TextView>(Resource.Id.tv_legalInformation).MovementMethod = LinkMovementMethod.Instance;

        FindViewById<TextView>(Resource.Id.tv_privacy).TextFormatted = AndroidHelper.GetFormattedTextLink("https://www.vendor.example/legal-information.html#datenschutzerklaerung",
                                                                                                           Resources.GetString(Resource.String.aa_str_privacyPolicy));
        FindViewById<TextView>(Resource.Id.tv_privacy).MovementMethod = LinkMovementMethod.Instance;
      }
      catch (Exception e)
      {
        Logger.Warn(TAG, "InitializeUi", e);
      }
    }
    
    private void RefreshDebugLogView()
    {
    }

    private void RefreshDeviceInformation()
    {
      // When the service is not bound, the panel shows the "no devices connected" text.
      if (!CheckIfBound())
      {
        ShowDeviceDetails(null);
        return;
      }

      // Subscribing here covers the case where the extension was not yet reachable when OnResume
      // tried to subscribe. Because subscribing first unsubscribes, calling it again does not
      // attach the handler twice.
      SubscribeToSetupStateChangedEvent();

      // Even when bound, a null at any step of this chain yields a null device array, which is
      // shown as no devices.
      CommunicationExtension? communicationExtension = _backgroundServiceHelper?.BackgroundService?.CommunicationExtension;
      CommunicationExtension.Device[]? availableDevices = communicationExtension?.GetDevices();
      ShowDeviceDetails(availableDevices);
    }

    private void SubscribeToSetupStateChangedEvent()
    {
      CommunicationExtension? communicationExtension = _backgroundServiceHelper?.BackgroundService?.CommunicationExtension;
      if (communicationExtension == null)
      {
        return;
      }

      // Removing before adding keeps at most one handler attached; removing a handler that is not
      // attached has no effect on a C# event.
      UnsubscribeFromSetupStateChangedEvent();

      communicationExtension.SetupStateChanged += CommunicationExtension_SetupStateChanged;
    }

    private void UnsubscribeFromSetupStateChangedEvent()
    {
      CommunicationExtension? communicationExtension = _backgroundServiceHelper?.BackgroundService?.CommunicationExtension;
      if (communicationExtension == null)
      {
        return;
      }

      communicationExtension.SetupStateChanged -= CommunicationExtension_SetupStateChanged;
    }

    private void ShowDeviceDetails(CommunicationExtension.Device?[]? devices)
    {
      // View changes must run on the UI thread; posting here lets both the lifecycle calls and the
      // event handler use this method.
      RunOnUiThread(delegate
      {
        TextView tv_deviceInfo = FindViewById<TextView>(Resource.Id.tv_deviceInfo);
        tv_deviceInfo.Text = GetDeviceInfoText(devices);
      });
    }

    private string GetDeviceInfoText(CommunicationExtension.Device?[]? devices)
    {
      // A null array and an empty array produce the same message.
      if (devices == null || devices.Length == 0)
      {
        return Resources.GetString(Resource.String.aa_str_connection_error_no_devices_connected);
      }

      string infoText = "";
      // Devices are separated by a blank line. A device whose text throws is logged and left out,
      // and the other devices are still listed.
      foreach (CommunicationExtension.Device? device in devices)
      {
        if (infoText.Length > 0)
        {
          infoText += "\n\n";
        }

        try
        {
          infoText += GetDeviceInfoText(device);
        }
        catch (Exception e)
        {
          Logger.Warn(TAG, "GetDeviceInfoText", e);
        }
      }

      // The limit notice counts DeviceManager.SportidentDevices, not the array passed in. For
      // example, with a maximum of 2 and two known devices, the note is appended.
      if (DeviceManager.SportidentDevices.Length >= AppManager.MaximumNumberOfAcceptedUsbDevices)
      {
        infoText += $"\n\nA maximum of {AppManager.MaximumNumberOfAcceptedUsbDevices} USB devices may be connected to the app.";
      }

      return infoText;
    }

    /// <summary>
    /// This overload takes a single device; the array overload above reaches it through overload
    /// resolution on the element type.
    /// </summary>
    private string GetDeviceInfoText(CommunicationExtension.Device? device)
    {
      string infoText = "";
      // Three cases: a device with protocol-level details, a plain USB device that only has a
      // product name and serial number, and a fallback that replaces the text.
      if (device?.SportidentDevice != null)
      {
        infoText += string.Format(Resources.GetString(Resource.String.aa_str_sportident_product),
                                  device.SportidentDevice.Product.ProductString) + "\n";
        infoText += string.Format(Resources.GetString(Resource.String.aa_str_sportident_serialNumber),
                                  device.SportidentDevice.SerialNumber) + "\n";

        // Devices of the SIM family list the radio protocol and channel instead of the operating
        // mode and code number.
        if (device.SportidentDevice.Product.ProductFamily == SPORTident.Communication.ProductFamily.SIM)
        {
          infoText += $"Protocol: {SportidentHelper.GetSrrProtocolName(device.SportidentDevice.SimSrrUseModD3Protocol) + "\n"}";
          infoText += $"Radio channel: {SportidentHelper.GetChannelName(device.SportidentDevice.SimSrrChannel) + "\n"}";
        }
        else
        {
          // " (Autosend)" is appended after the mode name only when auto-send is on.
          infoText += string.Format(Resources.GetString(Resource.String.aa_str_sportident_mode),
                                    device.SportidentDevice.OperatingMode) + (device.SportidentDevice.AutoSendMode ? " (Autosend)" : "") + "\n";
          infoText += $"{Resources.GetString(Resource.String.aa_str_sportident_codeNumber)}: {device.SportidentDevice.CodeNumber + "\n"}";
        }

        // The firmware line has no trailing newline; the status text starts with its own "\n", and
        // an empty status adds nothing.
        infoText += string.Format(Resources.GetString(Resource.String.aa_str_sportident_firmware),
                                  device.SportidentDevice.FirmwareVersion);

        infoText += GetDeviceStatusText(device);
      }
      else if (device?.UsbDevice != null)
      {
        infoText += string.Format(Resources.GetString(Resource.String.aa_str_sportident_product),
                                  DeviceManager.GetProductName(device.UsbDevice)) + "\n";
        infoText += string.Format(Resources.GetString(Resource.String.aa_str_sportident_serialNumber),
                                  DeviceManager.GetSerialNumber(device.UsbDevice));

        infoText += GetDeviceStatusText(device);
      }
      else
      {
        // The code should not get here.
        infoText = "Failed to obtain device information.";
      }

      return infoText;
    }
    
    private string GetDeviceStatusText(CommunicationExtension.Device device)
    {
      // Error states take priority over the setup state: a disconnected device whose error state
      // is PermissionDenied shows only the permission message.
      switch (device.ErrorState)
      {
        case CommunicationWrapper.ErrorState.MissingInterface:
          return "\nConnection error: Missing interface.";
        case CommunicationWrapper.ErrorState.PermissionDenied:
          return "\nConnection error: Permission denied.";
        case CommunicationWrapper.ErrorState.UnknownConnectionError:
          return "\nConnection error: Unknown cause.";
        case CommunicationWrapper.ErrorState.WritingDataFailed:
          return "\nCommunication error: Sending data failed.";
        default:
          // There is no error, thus check if no device is connected.
          if (device.SetupState == CommunicationWrapper.SetupState.Disconnected)
          {
            return "\nDevice disconnected.";
          }

          break;
      }

      // Reached when there is no error state and the device is not disconnected, so no status line
      // is added.
      return "";
    }
  }
}
