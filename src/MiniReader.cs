/*
 * Application entry point that prepares shared services before any activity starts. OnCreate runs
 * in a fixed order. AppManager gets the base context first, because the logger reads its settings
 * and folder path. Encodings, protobuf surrogates and devices are set up next, and the competitor
 * database is checked and created for supported variants. WebView creation, language switching and
 * printer codepage setup run inside a try, so a failure there only logs a warning. Configuration
 * changes reapply the language stored at startup.
 */
using Android.App;
using Android.OS;
using MiniReader.Application;
using MiniReader.Application.Event;
using MiniReader.Application.Printing;
using MiniReader.Entities.Event;
using MiniReader.Entities.Surrogates;
using MiniReader.Helpers;
using MiniReader.Services;
using ProtoBuf.Meta;
using SPORTident;
using SPORTident.supportclasses;
using System;
using System.Text;

namespace MiniReader
{
    [global::Android.App.Application(Icon = "@drawable/launcher_icon_orienteering")]
    public class MiniReaderApp : global::Android.App.Application
    {
        public new const string TAG = "MiniReader";

        public MiniReaderApp(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer)
        {
            // Wird nur von Xamarin/Mono benötigt
        }

        public override void OnCreate()
        {
            // Initialize API.
            AppManager.Initialize(BaseContext);

            // Setup logging
            Logger.Initialize(AppManager.Settings.SendDiagnosticData, AppManager.PrivateFolderPath + "/log");
            Logger.WriteLogFile = AppManager.Settings.WriteLogFile;
            Logger.Info(TAG, "OnCreate", "App starting", null);

            // Perform general initialization tasks. 
            base.OnCreate();
            // Registers the code pages provider so that legacy code page encodings become
            // available through Encoding.GetEncoding.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);


            // ProtoBuf SurrogateClasses registration 
            RuntimeTypeModel.Default.Add(typeof(SportidentCard), false).SetSurrogate(typeof(SportidentCardSurrogate));
            // Like SportidentCard, each type is registered without default behaviour, and
            // protobuf-net serializes it through its surrogate class.
            RuntimeTypeModel.Default.Add(typeof(CardPunchData), false).SetSurrogate(typeof(CardPunchDataSurrogate));
            RuntimeTypeModel.Default.Add(typeof(SportidentTime), false).SetSurrogate(typeof(SportidentTimeSurrogate));
            RuntimeTypeModel.Default.Add(typeof(CardPersonalData), false).SetSurrogate(typeof(CardPersonalDataSurrogate));
            RuntimeTypeModel.Default.Add(typeof(System.Version), false).SetSurrogate(typeof(VersionSurrogate));

            // Other initializations
            DeviceManager.Initialize(BaseContext);

            // Checks Settings.AppVariant, not the fixed AppManager.AppVariant. The format check
            // runs before table creation, so dropped tables are recreated straight away.
            if (AppManager.Settings.AppVariant == AppVariant.Orienteering || AppManager.Settings.AppVariant == AppVariant.MiniReader)
            {
                // Databases
                CheckCompetitorFormatVersion();
                StaticDatabase.CreateTablesIfNotExist();
            }

            try {
                // The WebView is created and destroyed at once, before the language switch, so any
                // effect of its creation on the process comes before the display language is
                // applied.
                using (var view = new Android.Webkit.WebView(this)) {
                    view.Destroy();
                }

                // Use display language code as early as possible to show child activities in the right language
                var displayLanguageCode = AppManager.Settings.DisplayLanguageCode;
                AppManager.SetLanguageCodeOnStartup(displayLanguageCode);
                AndroidLanguageHelper.SwitchLanguageIfNecessary(this, displayLanguageCode);

                // Use print language code as soon as possible to print the first page in the right encoding
                global::MiniReader.Application.Printing.PrintJob.SetCodepage(AppManager.Settings.PrinterCodepage, displayLanguageCode);
            }
            catch (Exception ex) {
                // Never throw an exception in OnCreate();
                Logger.Warn(TAG, "OnCreate", ex);
            }
        }

        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);

            // The application and its base context each get the stored language reapplied, after
            // any mismatch is logged. AppManager then takes BaseContext again so it holds the
            // current context.
            AndroidLanguageHelper.LogLanguageDiscrepancy(TAG, "OnConfigurationChanged:This", this, AppManager.LanguageCode);
            AndroidLanguageHelper.SwitchLanguageIfNecessary(this, AppManager.LanguageCode);

            AndroidLanguageHelper.LogLanguageDiscrepancy(TAG, "OnConfigurationChanged:BaseContext", BaseContext, AppManager.LanguageCode);
            AndroidLanguageHelper.SwitchLanguageIfNecessary(BaseContext, AppManager.LanguageCode);
            AppManager.Initialize(BaseContext);
        }

        protected void CheckCompetitorFormatVersion()
        {
            // Example: a stored version of 0 is below 1, so all static tables are dropped and the
            // version is saved as 1. Later starts then skip the drop.
            int targetStaticFormateVersion = 1; // Change this to a higher value, when a conversion is necessary
            if (AppManager.Settings.StaticDataFormatVersion < targetStaticFormateVersion)
            {
                StaticDatabase.DropTables();
                AppManager.Settings.StaticDataFormatVersion = targetStaticFormateVersion;
            }
        }
    }
}
