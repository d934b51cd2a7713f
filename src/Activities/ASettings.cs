/*
 * Settings screen that binds switches, spinners and buttons to the shared AppManager.Settings
 * object and writes each change back as soon as the user makes it. OnCreate builds the backing
 * lists first, InitializeUi then looks up the views, loads their state from the settings and
 * attaches handlers, and UpdateUiState decides which optional sections are visible. Most spinners
 * have a prompt or header entry at position 0, so their handlers subtract one to index the backing
 * list. Printer selection and the test print share AppManager.Printer and
 * AppManager.PrinterSemaphore, and a printing-state event toggles the test button. Signed-in demo
 * accounts also get buttons to upload or restore the event database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.Design.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;

using MiniReader.Adapters;
using MiniReader.Application;
using MiniReader.Application.Event;
using MiniReader.Application.Printing;
using MiniReader.Entities.Center;
using MiniReader.Entities.Event;
using MiniReader.Helpers;

using SQLite;

namespace MiniReader.Activities
{
    /// <summary>
    /// Orientation is locked, and SingleTask keeps at most one instance in its task, so opening
    /// settings again reuses the existing screen instead of stacking a second one.
    /// </summary>
    [Activity(ScreenOrientation = ScreenOrientation.Locked, LaunchMode = Android.Content.PM.LaunchMode.SingleTask, Label = "@string/as_title")]
    public class ASettings : ActivityBaseClass
    {
        #region constants

        // tag for log messages
        public const string TAG = "ASettings";

        #endregion constants

        #region variables

        private Switch _sw_doNotSwitchOffScreen;

        /// <summary>
        /// Panel with the mobile reader options; InitializeUi hides it for the Orienteering app
        /// variant.
        /// </summary>
        private LinearLayout _ll_mobileReaderSettings;

        /// <summary>
        /// Bound to Settings.EnableReadoutInBackground; switching it on may show a snackbar asking
        /// for exemption from battery optimization.
        /// </summary>
        private Switch _sw_enableBackgroundReadout;

        private Switch _sw_provideAcousticFeedbackOnReadout;

        private Switch _sw_showWarningIfUploadIsFailing;

        private Switch _sw_playSoundIfUploadIsFailing;

        /// <summary>
        /// Bound to Settings.AutoPrintSplitTimes; this screen only stores the flag.
        /// </summary>
        private Switch _sw_autoPrintSplitTimes;

        /// <summary>
        /// Position 0 shows a prompt label, and positions 1 to n map to _displayLanguageList[0] to
        /// [n-1].
        /// </summary>
        private Spinner _sp_displayLanguage;

        /// <summary>
        /// The order of this list fixes the spinner positions, so inserting an entry shifts every
        /// later position by one.
        /// </summary>
        private List<DisplayLanguageListItem> _displayLanguageList;

        private ArrayAdapter _displayLanguageAdapter;

        /// <summary>
        /// Pairs the code stored in Settings.DisplayLanguageCode with the label shown in the
        /// spinner; the default entry uses an empty code.
        /// </summary>
        private class DisplayLanguageListItem
        {
            public string LanguageCode { get; set; }
            public string Label { get; set; }

            public DisplayLanguageListItem(string languageCode, string label)
            {
                LanguageCode = languageCode;
                Label = label;
            }
        }

        // printer

        private Spinner _sp_printer;

        /// <summary>
        /// Printers from the last scan, in the same order as printer adapter positions 1 onward; it
        /// stays empty until the first scan, even when a printer is already saved.
        /// </summary>
        private List<BluetoothPrinter> _printerList;

        /// <summary>
        /// Position 0 is the select-printer prompt; before any scan, position 1 may hold only the
        /// saved printer label, with no printer object behind it.
        /// </summary>
        private ArrayAdapter _printerAdapter;

        private Spinner _sp_printerEncoding;

        /// <summary>
        /// Codepages that can be chosen; index i is shown at spinner position i + 1 and stored in
        /// Settings.PrinterCodepage.
        /// </summary>
        private List<PrintJob.Codepage> _printerEncodingList;

        /// <summary>
        /// Starts with the default-encoding resource label, which serves as the header at position
        /// 0, followed by one label per codepage, so it has one entry more than
        /// _printerEncodingList.
        /// </summary>
        private List<string> _printerEncodingLabelList;

        private ArrayAdapter _printerEncodingLabelAdapter;

        /// <summary>
        /// Shown only while a printer chosen in the spinner is being tested.
        /// </summary>
        private TextView _tv_printerStatus;

        /// <summary>
        /// Visible once a printer address is saved; its Enabled state follows the printing-state
        /// event through SetPrintButtonEnabled.
        /// </summary>
        private Button _btn_testPrinter;

        private Switch _sw_sendDiagnosticData;

        private Switch _sw_writeLogFile;

        private Button _btn_uploadLogFile;

        /// <summary>
        /// Visible only while Settings.TestingEnabled is set (see UpdateUiState).
        /// </summary>
        private LinearLayout _ll_testing;

        /// <summary>
        /// UpdateUiState always sets this panel to Gone, so the app variant spinner is never shown
        /// even though it is wired up.
        /// </summary>
        private LinearLayout _ll_selectAppVariant;

        private Spinner _sp_appVariant;

        private List<AppVariantListItem> _appVariantList;

        private ArrayAdapter _appVariantAdapter;

        /// <summary>
        /// Pairs an AppVariant value with its spinner label; list order gives spinner positions
        /// from 1 onward.
        /// </summary>
        private class AppVariantListItem
        {
            public AppVariant AppVariant { get; set; }
            public string Label { get; set; }

            public AppVariantListItem(AppVariant appVariant, string label)
            {
                AppVariant = appVariant;
                Label = label;
            }
        }

        private Switch _sw_debuggingEnabled;

        private Button _btn_resetSettingsToFactoryDefault;

        /// <summary>
        /// Looked up and wired only for demo users, and made visible only for DEMO_ADMIN_ID_1; for
        /// every other user the field stays null.
        /// </summary>
        private Button _btn_saveDemo;

        private Button _btn_loadDemo;

        /// <summary>
        /// User IDs compared against the signed-in user in IsDemoUser; this one also reveals the
        /// save-demo button. It has the same value as DEMO_USER_ID_1.
        /// </summary>
        public const int DEMO_ADMIN_ID_1 = 57;

        public const int DEMO_USER_ID_1 = 57;

        public const int DEMO_USER_ID_2 = 115;

        public const int DEMO_USER_ID_3 = 451;

        #endregion variables

        #region lifecycle events

        /// <summary>
        /// Order matters: the theme is applied before base.OnCreate so inflated views use it, the
        /// lists are built before InitializeUi turns them into adapters, and UpdateUiState runs
        /// last because it reads views that InitializeUi looks up.
        /// </summary>
        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            Logger.Debug(TAG, "OnCreate", "Begin");

            SetTheme(Resource.Style.App_Theme_Custom);

            base.OnCreate(savedInstanceState);

            // Every FindViewById in InitializeUi depends on this layout being set first, and would
            // return null otherwise.
            SetContentView(Resource.Layout.AS);

            var toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.as_toolbar);

            SetSupportActionBar(toolbar);

            // Together with the next call this shows the up arrow, which arrives in
            // OnOptionsItemSelected as Android.Resource.Id.Home.
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            SupportActionBar.SetDisplayShowHomeEnabled(true);

            // Set title
            SetActivityTitle(Resource.String.as_title);

            // Hide soft-keyboard
            Window.SetSoftInputMode(SoftInput.StateAlwaysHidden);

            // Initialize UI
            InitializeLists();

            InitializeUi();

            UpdateUiState();

            // add event handler for AppManager printer has been changed to disable print button
            EventManager.PrintingStateChanged -= new EventHandler<EventManager.PrintingChangedEventArgs>(Printer_PrintingStateChanged);
            // Removing the same handler before adding it keeps this instance subscribed at most
            // once, even if this code runs again on it.
            EventManager.PrintingStateChanged += new EventHandler<EventManager.PrintingChangedEventArgs>(Printer_PrintingStateChanged);
        }

        protected override void OnResume()
        {
            base.OnResume();
        }

        protected override void OnPause()
        {
            base.OnPause();
        }

        #endregion lifecycle events

        #region menu events

        /// <summary>
        /// Inflates the main menu shared with other screens, so this screen also offers an item
        /// that opens the settings again.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.main, menu);
            return base.OnCreateOptionsMenu(menu);
        }

        /// <summary>
        /// Handles menu bar options.
        /// </summary>
        /// <param name="item">The item that has been clicked on.</param>
        /// <returns></returns>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Get item ID
            int itemId = item.ItemId;

            // Distinguish items
            switch (itemId)
            {
                // My account
                case Resource.Id.menu_item_my_account:
                    // Start my account activity
                    Intent iAccount = new Intent();
                    // Each menu case builds an explicit intent for its activity and starts it with
                    // the base context.
                    iAccount.SetClass(BaseContext, typeof(AUserAccount));
                    StartActivity(iAccount);
                    break;

                // Settings
                case Resource.Id.menu_item_settings:
                    // Start settings activity
                    Intent iSettings = new Intent();
                    // Because of SingleTask, starting ASettings from itself hands the intent to
                    // the existing instance rather than creating a new screen.
                    iSettings.SetClass(BaseContext, typeof(ASettings));
                    StartActivity(iSettings);
                    break;

                // Info
                case Resource.Id.menu_item_info:
                    // Start info activity
                    Intent iAbout = new Intent();
                    iAbout.SetClass(BaseContext, typeof(AAbout));
                    StartActivity(iAbout);
                    break;

                // Back button
                case Android.Resource.Id.Home:
                    // back button of the toolbar is pressed
                    OnBackPressed();
                    // The toolbar up arrow behaves exactly like the system back key.
                    break;

                // Select event
                case Resource.Id.menu_item_select_event:
                    // Selecting an event and launching the view do nothing on this screen; both
                    // fall through to the base handler.
                    break;

                // Launch view
                case Resource.Id.menu_item_launch_view:
                    break;
            }
            // The base handler is called for every item, including those handled above, and its
            // result is returned.
            return base.OnOptionsItemSelected(item);
        }

        #endregion menu events

        #region UI initialization

        /// <summary>
        /// Only creates objects and reads string resources; it must run before InitializeUi, which
        /// builds adapters from these lists and indexes them by spinner position.
        /// </summary>
        private void InitializeLists()
        {
            // printer list
            _printerList = new List<BluetoothPrinter>();

            // printer encoding list and labels
            _printerEncodingList = new List<PrintJob.Codepage>()
            {
                PrintJob.Codepage.Default,
                PrintJob.Codepage.Latin1_1252,
                PrintJob.Codepage.Latin2_1250,
                PrintJob.Codepage.Chinese_936,
                PrintJob.Codepage.Cyrillic_1251,
                PrintJob.Codepage.Greek_1253,
                PrintJob.Codepage.Turkish_1254,
                PrintJob.Codepage.Hebrew_1255,
                PrintJob.Codepage.Arabic_1256,
                PrintJob.Codepage.Baltic_1257,
                PrintJob.Codepage.Vietnamese1258,
            };

            // The header label comes first, so for adapter positions 1 to 11 the label at position
            // p belongs to _printerEncodingList[p - 1].
            _printerEncodingLabelList = new List<string>
            {
                Resources.GetString(Resource.String.as_defaultEncoding)
            };

            foreach (var codepage in _printerEncodingList)
            {
                // One label per codepage, in the same order as _printerEncodingList.
                _printerEncodingLabelList.Add(PrintJob.GetCodepageLabel(codepage));
            }

            // Example: the code "de" sits at index 4 and therefore appears at spinner position 5,
            // after the prompt and the default entry.
            _displayLanguageList = new List<DisplayLanguageListItem>
            {
                {
                    new DisplayLanguageListItem("", Resources.GetString(Resource.String.s_default))
                },
                {
                    new DisplayLanguageListItem("en", "English")
                },
                {
                    new DisplayLanguageListItem("cs", "Čeština")
                },
                {
                    new DisplayLanguageListItem("da", "Dansk")
                },
                {
                    new DisplayLanguageListItem("de", "Deutsch")
                },
                {
                    new DisplayLanguageListItem("es", "Español")
                },
                {
                    new DisplayLanguageListItem("fr", "Français")
                },
                {
                    new DisplayLanguageListItem("it", "Italiano")
                },
                {
                    new DisplayLanguageListItem("ja", "日本語")
                },
                {
                    new DisplayLanguageListItem("pt", "Português")
                },
                {
                    new DisplayLanguageListItem("ru", "Русский")
                },
                {
                    new DisplayLanguageListItem("fi", "Suomi")
                },
                {
                    new DisplayLanguageListItem("sv", "Svenska")
                },
                {
                    new DisplayLanguageListItem("tr", "Türkçe")
                },
                {
                    new DisplayLanguageListItem("zh_CN", "简体中文")
                },
                {
                    new DisplayLanguageListItem("zh_TW", "中文翻譯")
                },
            };

            // Three variants; their index plus one is their spinner position, for example
            // Orienteering at index 2 is position 3.
            _appVariantList = new List<AppVariantListItem>
            {
                {
                    new AppVariantListItem(AppVariant.MiniReader, "MiniReader (Obsolete)")
                },
                {
                    new AppVariantListItem(AppVariant.MobileReader, "Mobile Reader")
                },
                {
                    new AppVariantListItem(AppVariant.Orienteering, "Orienteering")
                },
            };
        }

        /// <summary>
        /// initialize and layout all screen elements
        /// </summary>
        private void InitializeUi()
        {
            // do not switch off screen checkbox
            _sw_doNotSwitchOffScreen = FindViewById<Switch>(Resource.Id.as_sw_keepScreenOn);

            // Each switch gets its stored value before its handler is attached, so setting Checked
            // here does not write back to the settings.
            _sw_doNotSwitchOffScreen.Checked = AppManager.Settings.KeepScreenOn;

            _sw_doNotSwitchOffScreen.CheckedChange += _sw_doNotSwitchOffScreen_CheckedChange;

            // mobile reader
            _ll_mobileReaderSettings = FindViewById<LinearLayout>(Resource.Id.as_ll_mobileReaderSettings);

            // for Orienteering hide some settings
            if (AppManager.AppVariant == AppVariant.Orienteering)
            {
                // Orienteering hides the whole mobile reader panel; the switches inside are still
                // loaded and wired.
                _ll_mobileReaderSettings.Visibility = ViewStates.Gone;
            }

            // enable background readout
            _sw_enableBackgroundReadout = FindViewById<Switch>(Resource.Id.as_sw_enableBackgroundReadout);

            _sw_enableBackgroundReadout.Checked = AppManager.Settings.EnableReadoutInBackground;

            // remove event handler first (redundant event handler will appear
            // when the orientation of the screen is changed for instance)
            _sw_enableBackgroundReadout.CheckedChange -= _sw_enableBackgroundReadout_CheckedChange;

            _sw_enableBackgroundReadout.CheckedChange += _sw_enableBackgroundReadout_CheckedChange;

            // acoustic feedback
            _sw_provideAcousticFeedbackOnReadout = FindViewById<Switch>(Resource.Id.as_sw_provideAcousticFeedbackOnReadout);

            _sw_provideAcousticFeedbackOnReadout.Checked = AppManager.Settings.EnableAcousticFeedbackForReadoutInBackground;

            _sw_provideAcousticFeedbackOnReadout.CheckedChange -= _sw_provideAcousticFeedbackOnReadout_CheckedChange;

            _sw_provideAcousticFeedbackOnReadout.CheckedChange += _sw_provideAcousticFeedbackOnReadout_CheckedChange;

            // show warning
            _sw_showWarningIfUploadIsFailing = FindViewById<Switch>(Resource.Id.as_sw_showWarningIfUploadIsFailing);

            _sw_showWarningIfUploadIsFailing.Checked = AppManager.Settings.ShowWarningIfUploadIsFailing;

            _sw_showWarningIfUploadIsFailing.CheckedChange -= _sw_showWarningIfUploadIsFailing_CheckedChange;

            _sw_showWarningIfUploadIsFailing.CheckedChange += _sw_showWarningIfUploadIsFailing_CheckedChange;

            // play sound
            _sw_playSoundIfUploadIsFailing = FindViewById<Switch>(Resource.Id.as_sw_playSoundIfUploadIsFailing);

            _sw_playSoundIfUploadIsFailing.Checked = AppManager.Settings.PlaySoundIfUploadIsFailing;

            _sw_playSoundIfUploadIsFailing.CheckedChange -= _sw_playSoundIfUploadIsFailing_CheckedChange;

            _sw_playSoundIfUploadIsFailing.CheckedChange += _sw_playSoundIfUploadIsFailing_CheckedChange;

            _sw_autoPrintSplitTimes = FindViewById<Switch>(Resource.Id.as_sw_autoPrintSplitTimes);

            _sw_autoPrintSplitTimes.Checked = AppManager.Settings.AutoPrintSplitTimes;

            _sw_autoPrintSplitTimes.CheckedChange -= _sw_autoPrintSplitTimes_CheckedChange;

            _sw_autoPrintSplitTimes.CheckedChange += _sw_autoPrintSplitTimes_CheckedChange;

            // for Orienteering hide background readout
            if (AppManager.AppVariant == AppVariant.Orienteering)
            {
                // Hidden on its own as well as through the panel; the switch keeps its stored
                // value and handler while hidden.
                _sw_enableBackgroundReadout.Visibility = ViewStates.Gone;
            }

            _sp_displayLanguage = FindViewById<Spinner>(Resource.Id.as_sp_displayLanguage);

            // The prompt goes first, so spinner position p corresponds to _displayLanguageList[p -
            // 1].
            var displayLanguageList = new List<string>();

            displayLanguageList.Add(Resources.GetString(Resource.String.as_select));

            foreach (var item in _displayLanguageList)
            {
                displayLanguageList.Add(item.Label);
            }

            _displayLanguageAdapter = new ArrayAdapterWithHintItem(this, Resource.Layout.support_simple_spinner_dropdown_item, displayLanguageList);
            _displayLanguageAdapter.SetDropDownViewResource(Resource.Layout.support_simple_spinner_dropdown_fat_item);
            _sp_displayLanguage.Adapter = _displayLanguageAdapter;

            // Example: stored code "de" is found at index 4 and selected at position 5. An unknown
            // stored code gives -1, which falls back to index 0, the default entry at position 1,
            // and never to the prompt.
            int selectedLanguageItemIndex = _displayLanguageList.FindIndex(item => item.LanguageCode == AppManager.Settings.DisplayLanguageCode);

            if (selectedLanguageItemIndex == -1)
            {
                selectedLanguageItemIndex = 0;
            }

            _sp_displayLanguage.SetSelection(selectedLanguageItemIndex + 1);

            // Touch opens the dropdown, and ItemSelected applies the choice.
            _sp_displayLanguage.Touch += _sp_displayLanguage_Touch;

            _sp_displayLanguage.ItemSelected += _sp_displayLanguage_ItemSelected;

            // printer status
            _tv_printerStatus = FindViewById<TextView>(Resource.Id.as_tv_printerStatus);

            // Kept hidden until a printer test starts in _sp_availablePrinters_ItemSelected.
            _tv_printerStatus.Visibility = ViewStates.Gone;

            // test printer
            _btn_testPrinter = FindViewById<Button>(Resource.Id.as_btn_testPrinter);

            _btn_testPrinter.Click += _btn_testPrinter_Click;

            // printer list
            _sp_printer = FindViewById<Spinner>(Resource.Id.as_sp_printer);

            // Prompt first; without a scan the only other entry can be the saved printer label.
            var printerList = new List<string>();

            printerList.Add(Resources.GetString(Resource.String.as_selectPrinter));

            // Show the already selected printer even if it is not currently in range
            if (!string.IsNullOrEmpty(AppManager.Settings.PrinterLabel))
            {
                printerList.Add(AppManager.Settings.PrinterLabel);
            }

            _printerAdapter = new ArrayAdapterWithHintItem(this, Resource.Layout.support_simple_spinner_dropdown_item, printerList);
            _printerAdapter.SetDropDownViewResource(Resource.Layout.support_simple_spinner_dropdown_fat_item);
            _sp_printer.Adapter = _printerAdapter;
            // Selects the last entry: the saved printer label at position 1 if one exists,
            // otherwise the prompt at position 0 (Count 1 minus 1).
            _sp_printer.SetSelection(_printerAdapter.Count - 1);

            // Touching the spinner starts a Bluetooth scan that refills this adapter.
            _sp_printer.Touch += _sp_availablePrinters_Touch;

            _sp_printer.ItemSelected += _sp_availablePrinters_ItemSelected;

            // printer encoding list
            _sp_printerEncoding = FindViewById<Spinner>(Resource.Id.as_sp_printerEncoding);
         
            // A copy of the label list, so the adapter works on its own list object.
            var printerEncodingLabelList = new List<string>();

            foreach (var codepage in _printerEncodingLabelList)
            {
                printerEncodingLabelList.Add(codepage);
            }

            _printerEncodingLabelAdapter = new ArrayAdapterWithHintItem(this, Resource.Layout.support_simple_spinner_dropdown_item, printerEncodingLabelList);
            _printerEncodingLabelAdapter.SetDropDownViewResource(Resource.Layout.support_simple_spinner_dropdown_fat_item);
            _sp_printerEncoding.Adapter = _printerEncodingLabelAdapter;

            // Example: a stored Greek_1253 is index 5, so position 6 is selected. A codepage
            // missing from the list falls back to index 0, Default, at position 1.
            int selectedPrinterEncodingIndex = _printerEncodingList.FindIndex(item => item == AppManager.Settings.PrinterCodepage);

            if (selectedPrinterEncodingIndex == -1)
            {
                selectedPrinterEncodingIndex = 0;
            }

            _sp_printerEncoding.SetSelection(selectedPrinterEncodingIndex + 1);

            // Touch opens the dropdown on finger-up; ItemSelected stores the codepage.
            _sp_printerEncoding.Touch += _sp_printerEncoding_Touch;

            _sp_printerEncoding.ItemSelected += _sp_printerEncoding_ItemSelected;

            // send diagnostic data
            _sw_sendDiagnosticData = FindViewById<Switch>(Resource.Id.as_sw_sendDiagnosticData);

            // Same pattern as the other switches: load the stored value, then attach the handler
            // once.
            _sw_sendDiagnosticData.Checked = AppManager.Settings.SendDiagnosticData;

            _sw_sendDiagnosticData.CheckedChange -= _sw_sendDiagnosticData_CheckedChange;

            _sw_sendDiagnosticData.CheckedChange += _sw_sendDiagnosticData_CheckedChange;

            // write log file button
            _sw_writeLogFile = FindViewById<Switch>(Resource.Id.as_sw_writeLogFile);

            // The switch itself is hidden unless logging or testing is on (see UpdateUiState).
            _sw_writeLogFile.Checked = AppManager.Settings.WriteLogFile;

            _sw_writeLogFile.CheckedChange -= _sw_writeLogFile_CheckedChange;

            _sw_writeLogFile.CheckedChange += _sw_writeLogFile_CheckedChange;

            // upload log file button
            _btn_uploadLogFile = FindViewById<Button>(Resource.Id.as_btn_uploadLogFile);

            _btn_uploadLogFile.Click += _btn_uploadLogFile_Click;

            // hidden settings

            // testing
            _ll_testing = FindViewById<LinearLayout>(Resource.Id.as_ll_testing);

            // app variant
            _ll_selectAppVariant = FindViewById<LinearLayout>(Resource.Id.as_ll_selectAppVariant);

            _sp_appVariant = FindViewById<Spinner>(Resource.Id.as_sp_appVariant);

            var appVariantList = new List<string>();

            // The prompt entry makes position p map to _appVariantList[p - 1].
            appVariantList.Add(Resources.GetString(Resource.String.as_selectAppVariant));

            foreach (var item in _appVariantList)
            {
                appVariantList.Add(item.Label);
            }

            _appVariantAdapter = new ArrayAdapterWithHintItem(this, Resource.Layout.support_simple_spinner_dropdown_item, appVariantList);
            _appVariantAdapter.SetDropDownViewResource(Resource.Layout.support_simple_spinner_dropdown_fat_item);
            _sp_appVariant.Adapter = _appVariantAdapter;

            // Example: a stored Orienteering variant is index 2, selected at position 3; an
            // unmatched value falls back to MiniReader at position 1.
            int selectedAppVariantIndex = _appVariantList.FindIndex(item => item.AppVariant == AppManager.Settings.AppVariant);

            if (selectedAppVariantIndex == -1)
            {
                selectedAppVariantIndex = 0;
            }

            _sp_appVariant.SetSelection(selectedAppVariantIndex + 1);

            _sp_appVariant.Touch += _sp_appVariant_Touch;

            _sp_appVariant.ItemSelected += _sp_appVariant_ItemSelected;

            // debugging
            _sw_debuggingEnabled = FindViewById<Switch>(Resource.Id.as_sw_debuggingEnabled);

            // Loaded like the others; the handler is attached without a prior removal.
            _sw_debuggingEnabled.Checked = AppManager.Settings.DebuggingEnabled;

            _sw_debuggingEnabled.CheckedChange += _sw_debuggingEnabled_CheckedChange;

            // reset settings to factory default
            _btn_resetSettingsToFactoryDefault = FindViewById<Button>(Resource.Id.as_btn_resetSettingsToFactoryDefault);

            _btn_resetSettingsToFactoryDefault.Click += _btn_resetSettingsToFactoryDefault_Click;

            // save database for demo
            if (IsDemoUser())
            {
                // Load Demo
                _btn_loadDemo = FindViewById<Button>(Resource.Id.as_btn_loadDemo);

                // Load and save buttons are only looked up inside this branch, so their handlers
                // exist only for demo users.
                _btn_loadDemo.Click += _btn_loadDemo_Click;

                // Save Demo
                _btn_saveDemo = FindViewById<Button>(Resource.Id.as_btn_saveDemo);

                _btn_saveDemo.Click += _btn_saveDemo_Click;

                // Demo
                LinearLayout ll_demo = FindViewById<LinearLayout>(Resource.Id.as_ll_demo);

                // Shows the demo section that is otherwise hidden in the layout.
                ll_demo.Visibility = ViewStates.Visible;

                // Only the admin demo ID sees the save button; the other demo IDs can only load.
                if (SportidentCenter.CurrentUser.UserId == DEMO_ADMIN_ID_1)
                {
                    _btn_saveDemo.Visibility = ViewStates.Visible;
                }
            }
        }

        /// <summary>
        /// Returns false when the staging environment is selected or no user is signed in;
        /// otherwise true only when the signed-in user's ID equals one of the four demo constants.
        /// Static, so other code can call it without an activity instance.
        /// </summary>
        public static bool IsDemoUser()
        {
            if (AppManager.Settings.UseStagingEnvironment)
            {
                return false;
            }

            if (!SportidentCenter.CurrentUser.SignedIn)
            {
                return false;
            }

            return (SportidentCenter.CurrentUser.UserId == DEMO_USER_ID_1 ||
                    SportidentCenter.CurrentUser.UserId == DEMO_ADMIN_ID_1 ||
                    SportidentCenter.CurrentUser.UserId == DEMO_USER_ID_2 ||
                    SportidentCenter.CurrentUser.UserId == DEMO_USER_ID_3);
        }
        #endregion UI initialization

        #region event handling

        /// <summary>
        /// Maps the shared printing state onto the test button: Printing disables it, NotPrinting
        /// enables it, and any other change type is ignored. SetPrintButtonEnabled posts the change
        /// to the UI thread, so the event may be raised from any thread.
        /// </summary>
        private void Printer_PrintingStateChanged(object sender, EventManager.PrintingChangedEventArgs e)
        {
            switch (e.Type)
            {
                case EventManager.PrintingChangedEventArgs.ChangeType.Printing:
                    SetPrintButtonEnabled(false);
                    break;

                case EventManager.PrintingChangedEventArgs.ChangeType.NotPrinting:
                    SetPrintButtonEnabled(true);
                    break;
            }
        }

        /// <summary>
        /// SelectedItemId below 1 means the prompt is selected, which returns early; any other
        /// value p selects _displayLanguageList[p - 1].
        /// </summary>
        private void _sp_displayLanguage_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            if (_sp_displayLanguage.SelectedItemId < 1)
            {
                return;
            }

            var item = _displayLanguageList[(int)_sp_displayLanguage.SelectedItemId - 1];

            // Only a real change is written, so selecting the language already stored neither
            // saves anything nor shows a toast.
            if (item.LanguageCode != AppManager.Settings.DisplayLanguageCode)
            {
                AppManager.Settings.DisplayLanguageCode = item.LanguageCode;

                // PrintJob.SetCodepage gets the stored printer codepage together with the new
                // language code, so printing picks up the language right away, while the toast
                // announces the UI change for the next start.
                PrintJob.SetCodepage(AppManager.Settings.PrinterCodepage, AppManager.Settings.DisplayLanguageCode);

                // display info
                ShowToast(string.Format(Resources.GetString(Resource.String.as_changeWillTakeEffectNextTimeAppIsStarted), item.Label));
            }
        }

        /// <summary>
        /// Calls PerformClick for every touch event it receives, unlike the encoding spinner, which
        /// reacts only to finger-up.
        /// </summary>
        private void _sp_displayLanguage_Touch(object sender, View.TouchEventArgs e)
        {
            _sp_displayLanguage.PerformClick();
        }

        /// <summary>
        /// The prompt is skipped, and any other position stores the matching variant directly;
        /// nothing else on the screen is refreshed.
        /// </summary>
        private void _sp_appVariant_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            if (_sp_appVariant.SelectedItemId < 1)
            {
                return;
            }

            var item = _appVariantList[(int)_sp_appVariant.SelectedItemId - 1];

            AppManager.Settings.AppVariant = item.AppVariant;
        }

        private void _sp_appVariant_Touch(object sender, View.TouchEventArgs e)
        {
            _sp_appVariant.PerformClick();
        }

        /// <summary>
        /// The stored flag also controls whether the outer catch in _btn_testPrinter_Click shows a
        /// toast.
        /// </summary>
        private void _sw_debuggingEnabled_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            AppManager.Settings.DebuggingEnabled = _sw_debuggingEnabled.Checked;
        }

        private void _sw_doNotSwitchOffScreen_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            AppManager.Settings.KeepScreenOn = _sw_doNotSwitchOffScreen.Checked;
        }

        /// <summary>
        /// Saves whether the background readout is enabled. If enabled, a snackbar asks the user
        /// to exempt this app from battery optimization so that the readout keeps working.
        /// </summary>
        private void _sw_enableBackgroundReadout_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            // save value
            AppManager.Settings.EnableReadoutInBackground = _sw_enableBackgroundReadout.Checked;

            // show snackbar where user is asked to white list this app from battery saving
            if (_sw_enableBackgroundReadout.Checked)
            {
                // Only switching on can prompt for the exemption; switching off just saves false.
                RequestWhiteListingViaSnackBar();
            }
        }

        private void _sw_enableBackgroundReadout_LongClick(object sender, View.LongClickEventArgs e)
        {
            ExecuteGotoSettingsIntent();
        }

        /// <summary>
        /// Switching on plays the notification sound once as a preview; switching off is silent.
        /// </summary>
        private void _sw_provideAcousticFeedbackOnReadout_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            // save value
            AppManager.Settings.EnableAcousticFeedbackForReadoutInBackground = _sw_provideAcousticFeedbackOnReadout.Checked;

            // play sound if switch is set to on
            if (_sw_provideAcousticFeedbackOnReadout.Checked)
            {
                AndroidHelper.PlaySound(AppManager.BaseContext, Resource.Raw.notification);
            }
        }

        /// <summary>
        /// Stores the flag only; nothing is shown here when it changes.
        /// </summary>
        private void _sw_showWarningIfUploadIsFailing_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            // save value
            AppManager.Settings.ShowWarningIfUploadIsFailing = _sw_showWarningIfUploadIsFailing.Checked;
        }

        private void _sw_playSoundIfUploadIsFailing_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            // save value
            AppManager.Settings.PlaySoundIfUploadIsFailing = _sw_playSoundIfUploadIsFailing.Checked;
        }

        private void _sw_autoPrintSplitTimes_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            // save value
            AppManager.Settings.AutoPrintSplitTimes = _sw_autoPrintSplitTimes.Checked;
        }

        /// <summary>
        /// Scans for any paired bluetooth printer that is currently switched on
        /// </summary>
        private void _sp_availablePrinters_Touch(object sender, View.TouchEventArgs touchEventArgs)
        {
            // Only the Up action acts, so one tap triggers at most one scan even though down and
            // move events also arrive here.
            switch (touchEventArgs.Event.Action)
            {
                case MotionEventActions.Up:

                    // check Bluetooth status
                    if (!BluetoothPrinter.BluetoothAdapterIsEnabled)
                    {
                        // display bluetooth settings link
                        ShowInfoDialogWithBluetoothSettingsButton(Resources.GetString(Resource.String.as_bluetooth_not_switched_on));

                        // end
                        return;
                    }

                    // refresh printer list
                    ScanForPrintersAndRefreshList();

                    // When Bluetooth is off, the return above skips the scan, and this handler
                    // opens no dropdown.
                    break;
            }
        }

        /// <summary>
        /// Saves to the AppManager the printer that the user has selected.
        /// </summary>
        private async void _sp_availablePrinters_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            // Async void handler: it runs on the UI thread until the first await, and exceptions
            // from the awaited Connect are caught by the typed catch blocks below.
            var spinner = (Spinner)sender;

            // The test button's visibility here reflects the previously saved address, before the
            // new choice has been validated.
            if (AppManager.Settings.PrinterAddress == "" || AppManager.Settings.PrinterAddress == null)
            {
                _btn_testPrinter.Visibility = ViewStates.Gone;
            }
            else
            {
                _btn_testPrinter.Visibility = ViewStates.Visible;
            }

            // adjust for added header item
            int itemId = (int)spinner.GetItemIdAtPosition(e.Position) - 1;

            // don’t update printer of header item is selected
            if (e.Position == 0)
            {
                return;
            }

            // there may have been no scanning before
            if (_printerList.Count <= itemId)
            {
                // Example: before any scan the adapter shows the saved label at position 1 while
                // _printerList is empty, so 0 <= 0 returns here and the saved printer stays
                // untouched.
                return;
            }

            // get the selected printer
            AppManager.Printer = _printerList[itemId];

            // test connection
            try
            {
                // display status
                _tv_printerStatus.Visibility = ViewStates.Visible;

                // display printer status
                _tv_printerStatus.Text = Resources.GetString(Resource.String.testing_printer);

                // create bond
                if (AppManager.Printer.Device.BondState != Bond.Bonded)
                {
                    Logger.Info(TAG, "_sp_availablePrinters_ItemSelected", "CreateBond");

                    // An unbonded device is asked to bond before connecting; the sleep below
                    // blocks the UI thread, since nothing has been awaited yet.
                    AppManager.Printer.Device.CreateBond();

                    Thread.Sleep(100);
                }

                // Success is judged afterwards by IsConnected, and thrown exceptions are sorted by
                // type into specific toasts.
                await AppManager.Printer.Connect();

                // save printer settings
                if (AppManager.Printer.IsConnected)
                {
                    // close connection
                    AppManager.Printer.Disconnect();

                    // hide status
                    _tv_printerStatus.Visibility = ViewStates.Gone;

                    // enable test button
                    _btn_testPrinter.Visibility = ViewStates.Visible;

                    // save to settings
                    AppManager.Settings.PrinterAddress = AppManager.Printer.Device.Address;
                    // The address and label are written only after a successful connection, so a
                    // printer that fails the test is never saved.
                    AppManager.Settings.PrinterLabel = AppManager.Printer.Label;

                    // The finally block still runs on this return, so Disconnect is called again
                    // after the call above.
                    return;
                }
                else
                {
                    // A connection attempt that returns without connecting falls through to
                    // clearing the saved printer below.
                    ShowToast(Resources.GetString(Resource.String.as_printer_not_available));
                    _tv_printerStatus.Visibility = ViewStates.Gone;
                }
            }
            catch (BluetoothException bluetoothException)
            {
                // Each catch logs the exception, shows a toast whose second sentence depends on
                // the exception type, hides the status and then continues to the clearing code
                // after finally.
                Logger.Warn(TAG, "_sp_availablePrinters_ItemSelected", bluetoothException);
                Logger.Info(TAG, "_sp_availablePrinters_ItemSelected", "BluetoothException: " + AppManager.Printer.Label);

                ShowToast(Resources.GetString(Resource.String.as_printer_not_available) + " " + Resources.GetString(Resource.String.as_make_sure_that_printer_is_switched_on));
                _tv_printerStatus.Visibility = ViewStates.Gone;
            }
            catch (PrinterNotSupportedException printerNotSupportedException)
            {
                Logger.Warn(TAG, "_sp_availablePrinters_ItemSelected", printerNotSupportedException);
                Logger.Info(TAG, "_sp_availablePrinters_ItemSelected", "PrinterNotSupportedException: " + AppManager.Printer.Label);

                ShowToast(Resources.GetString(Resource.String.as_printer_not_available) + " " + Resources.GetString(Resource.String.as_printer_not_supported_by_this_app));
                _tv_printerStatus.Visibility = ViewStates.Gone;
            }
            catch (PrintingException printingException)
            {
                Logger.Warn(TAG, "_sp_availablePrinters_ItemSelected", printingException);
                Logger.Info(TAG, "_sp_availablePrinters_ItemSelected", "PrintingException: " + AppManager.Printer.Label);

                ShowToast(Resources.GetString(Resource.String.as_printer_not_available) + " " + Resources.GetString(Resource.String.as_bluetooth_in_general_not_switched_on_on_the_device));
                _tv_printerStatus.Visibility = ViewStates.Gone;
            }
            catch (Exception exception)
            {
                // Any other exception is logged as an error and shown with the hint that the
                // device should be paired.
                Logger.Error(TAG, "_sp_availablePrinters_ItemSelected", exception);
                Logger.Info(TAG, "_sp_availablePrinters_ItemSelected", "Exception: " + AppManager.Printer.Label);

                ShowToast(Resources.GetString(Resource.String.as_printer_not_available) + " " + Resources.GetString(Resource.String.as_make_sure_that_device_is_paired));
                _tv_printerStatus.Visibility = ViewStates.Gone;
            }
            finally
            {
                // close connection
                AppManager.Printer.Disconnect();
            }

            // Clear the printer settings
            _sp_printer.SetSelection(0);
            // Every failed path ends here: the spinner returns to the prompt and the saved printer
            // is cleared, so a printer that worked before is also dropped when a new choice fails.
            _btn_testPrinter.Visibility = ViewStates.Gone;
            AppManager.Settings.PrinterAddress = null;
            AppManager.Settings.PrinterLabel = null;
        }

        /// <summary>
        /// Reacts only to finger-up, so one tap opens the dropdown once.
        /// </summary>
        private void _sp_printerEncoding_Touch(object sender, View.TouchEventArgs touchEventArgs)
        {
            switch (touchEventArgs.Event.Action)
            {
                case MotionEventActions.Up:
                    _sp_printerEncoding.PerformClick();
                    break;
            }
        }

        /// <summary>
        /// Position 0 is the default-encoding header and is ignored. Example: position 3 gives
        /// itemId 2, which is Latin2_1250; it is stored and applied through PrintJob.SetCodepage
        /// along with the current display language.
        /// </summary>
        private void _sp_printerEncoding_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            // don’t update encoding if header is selected
            if (e.Position == 0)
            {
                return;
            }

            var spinner = (Spinner)sender;

            // adjust for added header item
            int itemId = (int)spinner.GetItemIdAtPosition(e.Position) - 1;

            // With 12 labels and 11 codepages, positions 1 to 11 map to indices 0 to 10, so this
            // check only triggers if the two lists get out of step.
            if (_printerEncodingList.Count <= itemId)
            {
                return;
            }

            // set the selected character encoding
            PrintJob.Codepage codepage = _printerEncodingList[itemId];

            AppManager.Settings.PrinterCodepage = codepage;

            PrintJob.SetCodepage(AppManager.Settings.PrinterCodepage, AppManager.Settings.DisplayLanguageCode);
        }

        /// <summary>
        /// Set the Enabled status of the print testing button.
        /// </summary>
        private void SetPrintButtonEnabled(bool enabled)
        {
            // this must be done on the main thread, otherwise the app will crash
            RunOnUiThread(() =>
            {
                // return if button has been destroyed
                if (_btn_testPrinter == null)
                {
                    return;
                }

                // Only Enabled changes here; the button's visibility is managed by the printer
                // spinner handler.
                _btn_testPrinter.Enabled = enabled;
            });
        }

        /// <summary>
        /// Prints a small test page with a test text, the logo and the app footer.
        /// </summary>
        private async void _btn_testPrinter_Click(object sender, EventArgs e)
        {
            // disable printing button
            EventManager.PrintingChangedEventArgs.SetPrintingState(EventManager.PrintingChangedEventArgs.ChangeType.Printing);

            // wait until any other print job is finished
            AppManager.PrinterSemaphore.Wait();

            // Everything after the Wait is inside this try, so the outer finally releases the
            // semaphore on every path, including the early returns for Bluetooth off, no saved
            // address and no printer found. The Wait itself blocks the calling UI thread until
            // other holders release.
            try
            {
                // check Bluetooth status
                if (!BluetoothPrinter.BluetoothAdapterIsEnabled)
                {
                    // display bluetooth settings link
                    ShowInfoDialogWithBluetoothSettingsButton(Resources.GetString(Resource.String.as_bluetooth_not_switched_on));

                    // end
                    return;
                }

                // get printer address from settings
                string printerAddress = AppManager.Settings.PrinterAddress;

                // check if printer has been selected
                if (string.IsNullOrEmpty(printerAddress))
                {
                    // An empty or null saved address means no printer was ever accepted by the
                    // spinner test.
                    ShowInfoDialog(Resources.GetString(Resource.String.as_no_printer_selected));

                    // end
                    return;
                }

                // A BluetoothException from the lookup only shows the settings dialog; execution
                // continues, and the null check below ends the run if no printer was obtained.
                try
                {
                    // if printer has been connected or another print job
                    // has been finished in the meantime get printer from AppManager again
                    if (AppManager.Printer == null)
                    {
                        // An existing AppManager.Printer is reused, so the printer chosen in the
                        // spinner is tested without another lookup by address.
                        AppManager.Printer = BluetoothPrinter.GetBluetoothPrinterByAddress(printerAddress);
                    }
                }
                catch (BluetoothException)
                {
                    ShowInfoDialogWithBluetoothSettingsButton(Resources.GetString(Resource.String.as_bluetooth_not_switched_on));
                }

                // check if printer has been loaded into printer
                if (AppManager.Printer == null)
                {
                    // inform user of printer error
                    ShowInfoDialog(Resources.GetString(Resource.String.as_could_not_find_selected_printer));

                    // end
                    return;
                }

                try
                {
                    // Disables the button directly, in addition to the Printing state raised at
                    // the start.
                    _btn_testPrinter.Enabled = false;

                    await AppManager.Printer.Connect();

                    // A connection attempt that returns without connecting shows a dialog; the
                    // inner finally still disconnects and restores the printing state.
                    if (!AppManager.Printer.IsConnected)
                    {
                        ShowInfoDialog(Resources.GetString(Resource.String.as_printer_test_not_available) + " " + Resources.GetString(Resource.String.as_bluetooth_in_general_not_switched_on_on_the_device));

                        // end
                        return;
                    }

                    // create new print job
                    var printJob = new PrintJob();

                    // add some exemplary text
                    printJob.AddText("Test successful.\n");

                    // add logo
                    printJob.AddSportidentLogo(this);

                    // footer
                    printJob.AddSportidentAppFooter();

                    // feed
                    printJob.AddTextLine("\n");

                    // get raw data of print job
                    byte[][] printData = printJob.GetData();

                    // print test page
                    foreach (var byteArray in printData)
                    {
                        // GetData returns the job as several byte arrays; each write is awaited
                        // before the next starts, so they reach the printer in order.
                        await AppManager.Printer.Write(byteArray);
                    }
                }
                catch (BluetoothException bluetoothException)
                {
                    // Same exception-to-message mapping as the spinner test, but shown as dialogs
                    // instead of toasts.
                    Logger.Warn(TAG, "_btn_testPrinter_Click", bluetoothException);
                    Logger.Info(TAG, "_btn_testPrinter_Click", "PrintingException: " + AppManager.Printer.Label);

                    ShowInfoDialog(Resources.GetString(Resource.String.as_printer_test_not_available) + " " + Resources.GetString(Resource.String.as_make_sure_that_printer_is_switched_on));
                }
                catch (PrinterNotSupportedException printerNotSupportedException)
                {
                    Logger.Warn(TAG, "_btn_testPrinter_Click", printerNotSupportedException);
                    Logger.Info(TAG, "_btn_testPrinter_Click", "PrinterNotSupportedException: " + AppManager.Printer.Label);

                    ShowInfoDialog(Resources.GetString(Resource.String.as_printer_test_not_available) + " " + Resources.GetString(Resource.String.as_printer_not_supported_by_this_app));
                }
                catch (PrintingException printingException)
                {
                    Logger.Warn(TAG, "_btn_testPrinter_Click", printingException);
                    Logger.Info(TAG, "_btn_testPrinter_Click", "PrintingException: " + AppManager.Printer.Label);

                    ShowInfoDialog(Resources.GetString(Resource.String.as_printer_test_not_available) + " " + Resources.GetString(Resource.String.as_bluetooth_in_general_not_switched_on_on_the_device));
                }
                catch (Exception exception)
                {
                    Logger.Error(TAG, "_btn_testPrinter_Click", exception);
                    Logger.Info(TAG, "_btn_testPrinter_Click", "PrintingException: " + AppManager.Printer.Label);

                    ShowInfoDialog(Resources.GetString(Resource.String.as_printer_test_not_available) + " " + Resources.GetString(Resource.String.as_make_sure_that_device_is_paired));
                }
                finally
                {
                    // re-activate button
                    EventManager.PrintingChangedEventArgs.SetPrintingState(EventManager.PrintingChangedEventArgs.ChangeType.NotPrinting);

                    // Runs whether printing succeeded, threw or returned early, restoring
                    // NotPrinting and closing the connection.
                    AppManager.Printer.Disconnect();
                }
            }
            catch (Exception exception)
            {
                // Reached for failures outside the inner try, such as an exception thrown while
                // showing a dialog or in the inner finally; a toast appears only when debugging is
                // enabled.
                Logger.Warn(TAG, "_btn_testPrinter_Click", exception);
                Logger.Info(TAG, "_btn_testPrinter_Click", "Exception: " + AppManager.Printer.Label);

                if (AppManager.Settings.DebuggingEnabled)
                {
                    ShowToast(Resources.GetString(Resource.String.as_printer_test_not_available));
                }
            }
            finally
            {
                try
                {
                    // release printer from other jobs
                    EventManager.PrintingChangedEventArgs.SetPrintingState(EventManager.PrintingChangedEventArgs.ChangeType.NotPrinting);

                    // NotPrinting is raised again so the button is re-enabled on every path; a
                    // release beyond the semaphore's maximum throws SemaphoreFullException, which
                    // is only logged.
                    AppManager.PrinterSemaphore.Release();
                }
                catch (SemaphoreFullException exception)
                {
                    Logger.Error(TAG, "_btn_testPrinter_Click", exception);
                }
            }
        }

        private void _sw_sendDiagnosticData_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            // save value
            AppManager.Settings.SendDiagnosticData = _sw_sendDiagnosticData.Checked;

            // Copied into Logger right away, so the change takes effect without a restart.
            Logger.SendDiagnosticData = AppManager.Settings.SendDiagnosticData;

            // tell user about side-effect
            if (!AppManager.Settings.SendDiagnosticData)
            {
                // Turning the switch off shows a toast; turning it on is silent.
                ShowToast(Resources.GetString(Resource.String.as_not_setting_diagnostic_data_will_make_solving_issues_harder));
            }
        }

        private void _sw_writeLogFile_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            // save value
            AppManager.Settings.WriteLogFile = _sw_writeLogFile.Checked;

            // Mirrored into Logger immediately, like the diagnostic data flag; the switch's
            // visibility only changes on the next UpdateUiState.
            Logger.WriteLogFile = AppManager.Settings.WriteLogFile;
        }

        private void _btn_uploadLogFile_Click(object sender, EventArgs e)
        {
            // Upload needs the signed-in user's ID, so a signed-out user gets a toast and nothing
            // is read.
            if (!SportidentCenter.CurrentUser.SignedIn)
            {
                ShowToast(Resources.GetString(Resource.String.as_you_must_be_signed_in_to_upload_the_log_file));

                return;
            }

            // Every file in the private log folder is handled, not only the current log.
            string[] fileNames = AndroidHelper.GetFileList(AppManager.PrivateFolderPath + "/log");

            foreach (var fileName in fileNames)
            {
                string fileNameOnly = Path.GetFileName(fileName);
                string content = AndroidHelper.GetAllText(fileName);

                // Each file is read as text, encoded as UTF-8 and stored for the current user
                // under "logs/" plus its bare file name.
                FilePutResponse filePutResponse = SportidentCenter.PutUserFile(SportidentCenter.CurrentUser.UserId, "logs/" + fileNameOnly, Encoding.UTF8.GetBytes(content));

                // delete file, if uploaded successfully and not current log file
                if ((filePutResponse != null) && (fileName != Logger.LogFilePath))
                {
                    // A non-null response counts as success; the file at Logger.LogFilePath is
                    // kept even after a successful upload.
                    AndroidHelper.DeleteFile(fileName);
                }
            }
        }

        private void _btn_resetSettingsToFactoryDefault_Click(object sender, EventArgs e)
        {
            // Restores the defaults in AppManager first, then deletes two SharedPreferences
            // stores: one by a fixed name and one named after the runtime type of the settings
            // object.
            AppManager.SetFactoryDefaultSettings();

            var context = Android.App.Application.Context;
            context.DeleteSharedPreferences("com.sportident.apps.orienteering");
            // GetType().Name is taken after the reset, from whatever object AppManager.Settings
            // holds at that point.
            context.DeleteSharedPreferences(AppManager.Settings.GetType().Name);

            // Re-applies section visibility from the reset values.
            UpdateUiState();
        }

        /// <summary>
        /// Asks before uploading; only OK calls SaveDemo, while Cancel or dismissing the dialog
        /// does nothing.
        /// </summary>
        private void _btn_saveDemo_Click(object sender, EventArgs e)
        {
            ContextThemeWrapper themeWrapper = new ContextThemeWrapper(this, Resource.Style.Theme_AppCompat_Dialog);

            var builder = new Android.App.AlertDialog.Builder(themeWrapper);

            string message = "This action will overwrite any existing demo for the current user. Save current database state?";

            builder.SetMessage(message)
                   .SetCancelable(true)
                   .SetPositiveButton(Resources.GetString(Resource.String.all_ok), new EventHandler<DialogClickEventArgs>((object s, DialogClickEventArgs ev) => { SaveDemo(); }))
                   .SetNegativeButton(Resources.GetString(Resource.String.common_cancel), new EventHandler<DialogClickEventArgs>((object s, DialogClickEventArgs ev) => { }));

            var dialog = builder.Create();
            dialog.SetTitle("Save demo?");
            dialog.Show();

        }

        /// <summary>
        /// Same confirmation pattern as saving; only OK calls LoadDemo, which replaces the local
        /// event database.
        /// </summary>
        private void _btn_loadDemo_Click(object sender, EventArgs e)
        {
            ContextThemeWrapper themeWrapper = new ContextThemeWrapper(this, Resource.Style.Theme_AppCompat_Dialog);

            var builder = new Android.App.AlertDialog.Builder(themeWrapper);

            string message = "This action will overwrite the current database. Load demo database?";

            builder.SetMessage(message)
                   .SetCancelable(true)
                   .SetPositiveButton(Resources.GetString(Resource.String.all_ok), new EventHandler<DialogClickEventArgs>((object s, DialogClickEventArgs ev) => { LoadDemo(); }))
                   .SetNegativeButton(Resources.GetString(Resource.String.common_cancel), new EventHandler<DialogClickEventArgs>((object s, DialogClickEventArgs ev) => { }));

            var dialog = builder.Create();
            dialog.SetTitle("Load demo?");
            dialog.Show();
        }
        /// <summary>
        /// Signed-out users get a toast and nothing is uploaded.
        /// </summary>
        private void SaveDemo()
        {
            if (!SportidentCenter.CurrentUser.SignedIn)
            {
                ShowToast(Resources.GetString(Resource.String.as_you_must_be_signed_in_to_upload_the_log_file));
                return;
            }
            // The whole database file is read into memory and uploaded in one call to the user's
            // "o-app-demo/events.db", the same path LoadDemo reads.
            var data = System.IO.File.ReadAllBytes(AppManager.EventDatabasePath);
            var result = SportidentCenter.PutUserFile(SportidentCenter.CurrentUser.UserId, "o-app-demo/events.db", data);
        }
        /// <summary>
        /// Downloads into a side file first and overwrites the live database only after that copy
        /// has been opened and read; a null download shows a failure toast and leaves the live
        /// database as it was.
        /// </summary>
        private void LoadDemo()
        {
            if (!SportidentCenter.CurrentUser.SignedIn)
            {
                ShowToast(Resources.GetString(Resource.String.as_you_must_be_signed_in_to_upload_the_log_file));
                return;
            }

            try
            {
                var data = SportidentCenter.GetUserFile(SportidentCenter.CurrentUser.UserId, "o-app-demo/events.db");

                if (data != null)
                {
                    // The ".demo" suffix keeps the download next to the live database without
                    // touching it.
                    var localPath = AppManager.EventDatabasePath + ".demo";
                    System.IO.File.WriteAllBytes(localPath, data);

                    // perform a harmless read of the same tables as elsewhere to validate that the database is ok.
                    // the main purpose is to trigger the db migrations in the correct sequence for a downgrade
                    using (var conn = new SQLiteConnection(localPath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, true))
                    {
                        var res = conn.Table<EventRecord>().Select(r => r);
                        // ToList forces the query to run; a file that cannot be read throws here,
                        // and the catch below leaves the live database as it was.
                        List<EventRecord> eventRecords = res.ToList();
                    }

                    // overwrite the existing database
                    AndroidHelper.CopyFile(localPath, AppManager.EventDatabasePath);
                    // The side file is deleted only after the copy has succeeded.
                    AndroidHelper.DeleteFile(localPath);

                    ShowToast("Demo database loaded.");
                }
                else
                {
                    ShowToast("Could not load demo database.");
                }
            }
            catch (Exception ex)
            {
                // Any failure from download to copy ends in this toast with the exception message.
                ShowToast("Something went wrong: " + ex.Message);
            }
        }
        #endregion event handling
        /// <summary>
        /// Sets visibility only; it reads views found in InitializeUi, so it must not run before
        /// them.
        /// </summary>
        private void UpdateUiState()
        {
            // The testing panel follows Settings.TestingEnabled.
            _ll_testing.Visibility = AppManager.Settings.TestingEnabled ? ViewStates.Visible : ViewStates.Gone;

            // app variant selection is hidden
            _ll_selectAppVariant.Visibility = ViewStates.Gone;

            // only show log file settings when logging is enabled or testing setting is on
            if (AppManager.Settings.WriteLogFile || AppManager.Settings.TestingEnabled)
            {
                // Log controls show when logging is on or testing is enabled, for example logging
                // off with testing on still shows them.
                _sw_writeLogFile.Visibility = ViewStates.Visible;
                _btn_uploadLogFile.Visibility = ViewStates.Visible;
            }
            else
            {
                _sw_writeLogFile.Visibility = ViewStates.Gone;
                _btn_uploadLogFile.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// tries to scan for printer devices and refreshes the printer list.
        /// If no printer is found it tries to show a decent error
        /// message.
        /// </summary>
        private void ScanForPrintersAndRefreshList()
        {
            // Null means the scan threw and TryToGetBluetoothPrinters already showed an error
            // dialog. Both null and an empty result lead to the no-printers dialog and leave the
            // saved printer intact.
            var printersFound = TryToGetBluetoothPrinters();

            // if scanning did not find any printers
            if (printersFound == null || printersFound.Length == 0)
            {
                ShowInfoDialogWithBluetoothSettingsButton(Resources.GetString(Resource.String.as_no_bluetooth_printers_found));

                return;
            }

            // reset selected printer
            AppManager.Settings.PrinterAddress = null;
            // The saved printer is cleared as soon as at least one printer is found, so the user
            // must choose again even if the old printer is listed.
            AppManager.Settings.PrinterLabel = null;

            // init list and add invalid default item
            _printerList.Clear();
            // Both lists are rebuilt together: adapter position p shows the label of
            // _printerList[p - 1], with the prompt at 0.
            _printerAdapter.Clear();
            _printerAdapter.Add(Resources.GetString(Resource.String.as_selectPrinter));

            foreach (var printer in printersFound)
            {
                _printerList.Add(printer);
                _printerAdapter.Add(printer.Label);
            }

            // Opens the dropdown with the freshly scanned entries.
            _sp_printer.PerformClick();

            _sp_printer.Adapter = _printerAdapter;
        }

        /// <summary>
        /// Scans for bluetooth printers.
        /// </summary>
        /// <returns>null on exceptions</returns>
        private BluetoothPrinter[] TryToGetBluetoothPrinters()
        {
            // Any exception from the scan is turned into an error dialog and a null result, which
            // the caller must check.
            try
            {
                var printersFound = BluetoothPrinter.GetBluetoothPrinters();

                return printersFound;
            }
            catch (Exception)
            {
                ShowInfoDialog(Resources.GetString(Resource.String.as_error_while_scanning_for_printers));
            }
            return null;
        }

        /// <summary>
        /// Shows a build-in message dialog, producing an info logo, a message and
        /// the options to set and reset bluetooth -> set.
        /// </summary>
        /// <param name="message">Message to be shown in the notification message.</param>
        private void ShowInfoDialogWithBluetoothSettingsButton(string message)
        {
            // Build strings
            string title = Resources.GetString(Resource.String.common_info); // Info

            // Dialogs are themed through a ContextThemeWrapper with the AppCompat dialog style.
            ContextThemeWrapper themeWrapper = new ContextThemeWrapper(this, Resource.Style.Theme_AppCompat_Dialog);

            var builder = new Android.Support.V7.App.AlertDialog.Builder(themeWrapper);

            // The negative button only closes the dialog; the positive button opens the system
            // Bluetooth settings with request code 0.
            builder.SetMessage(message)
                   .SetNegativeButton(Resources.GetString(Resource.String.common_reset), new EventHandler<DialogClickEventArgs>((object s, DialogClickEventArgs ev) => { }))
                   .SetPositiveButton(Resources.GetString(Resource.String.common_set), new EventHandler<DialogClickEventArgs>((object s, DialogClickEventArgs ev) => { StartActivityForResult(new Intent(Android.Provider.Settings.ActionBluetoothSettings), 0); }));

            var dialog = builder.Create();
            dialog.SetTitle(title);
            dialog.Show();
        }

        /// <summary>
        /// Only a NOT_WHITE_LISTED result shows the snackbar; any other value from PowerSaverHelper
        /// shows nothing.
        /// </summary>
        private void RequestWhiteListingViaSnackBar()
        {
            var whitelisted = PowerSaverHelper.GetIfAppIsWhiteListedFromBatteryOptimizations(this, AppManager.PackageName);
            if (whitelisted == PowerSaverHelper.WhiteListedInBatteryOptimizations.NOT_WHITE_LISTED)
            {
                // Anchored on the background readout switch, the control that triggers this
                // request.
                View view = FindViewById(Resource.Id.as_sw_enableBackgroundReadout);

                CreateRequestPermissionNowSnackBar(view, ExecuteWhiteListingIntent, Snackbar.LengthLong).Show();
            }
        }

        /// <summary>
        /// Builds but does not show the snackbar; the caller decides when to call Show. The given
        /// action runs when the user taps the snackbar's action.
        /// </summary>
        public static Android.Support.Design.Widget.Snackbar CreateRequestPermissionNowSnackBar(View someview, Action action, int lengthToShow)
        {
            var stringBackgroundUsageIsRestricted = MiniReader.Resource.String.as_backgroundUsageIsRestricted;
            var stringRequestPermissionNow = MiniReader.Resource.String.as_changeIt;

            var snackbar =
                Snackbar.Make(someview, stringBackgroundUsageIsRestricted, lengthToShow)
                    .SetAction(stringRequestPermissionNow, obj => action());

            // Looks up the snackbar's own text view to force white text.
            var snackView = (TextView)snackbar.View.FindViewById(Resource.Id.snackbar_text);
            snackView.SetTextColor(Android.Graphics.Color.White);

            return snackbar;
        }

        /// <summary>
        /// White list this app for battery usage optimization
        /// </summary>
        private void ExecuteWhiteListingIntent()
        {
            // Asks the system to exempt this package from battery optimization; request code 0 is
            // used.
            Intent intent = PowerSaverHelper.IntentForRequestIgnoreBatteryOptimizations(AppManager.PackageName);

            StartActivityForResult(intent, 0);
        }

        private void ExecuteGotoSettingsIntent()
        {
            // Opens the system battery optimization settings, again with request code 0.
            Intent intent = PowerSaverHelper.IntentForGotoBatteryOptimizationSettings();

            StartActivityForResult(intent, 0);
        }
    }
}
