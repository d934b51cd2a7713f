/*
 * Exposes each app preference as a typed property backed by Android shared preferences in one
 * private file. Each getter loads the stored value on first read, falls back to a fixed default,
 * and caches the value in a nullable field. Each setter updates the cache and writes through at
 * once with Apply. Because the cache lives in the instance, two Settings objects do not see each
 * other's changes after their first reads. The SOAP key and the SOAP staging flag depend on
 * UseManuallyEnteredSoapApiKey.
 */
using Android.Content;
using MiniReader.Application.Printing;
using MiniReader.Helpers;
using System;
using System.Diagnostics.CodeAnalysis;

namespace MiniReader.Application
{
    // REMARK: All preferences are stored on device so that in case of a crash they are preserved.

    [SuppressMessage("ReSharper", "InconsistentNaming")]
    internal class Settings
    {
        public const string TAG = nameof(Settings);

        /// <summary>
        /// Every load and store opens this shared-preferences file, so changing the name leaves
        /// values stored earlier in the old file, and they read back as defaults.
        /// </summary>
        public const string SETTINGS_FILE_NAME = "com.sportident.apps.orienteering";

        /// <summary>
        /// A null field means not yet loaded. The first getter call fills it from storage, and
        /// later reads of that property return the field without touching storage.
        /// </summary>
        private string _appFingerprint;
        private int? _staticDataFormatVersion;
        private bool? _sendDiagnosticData;
        private string _displayLanguageCode;
        private bool? _showAppIntroOnStartup;
        private string _sportidentCenterUsername;
        private string _sportidentCenterOAuthRefreshToken;
        private string _sportidentCenterSoapApiKey;
        private string _soapApiKey;
        private bool? _testingEnabled;
        private AppVariant? _appVariant;
        private string _printerAddress;
        private string _printerLabel;
        private PrintJob.Codepage? _printerCodepage;
        private bool? _writeLogFile;
        private bool? _debuggingEnabled;
        private bool? _syncCoursesAndMaps;
        private bool? _syncStartlists;
        private bool? _syncResults;
        private bool? _syncCompetitorDatabases;
        private bool? _useStagingEnvironment;
        private string _sportidentCenterBaseUrl;
        private bool? _useManuallyEnteredSoapApiKey;
        private bool? _useStagingEnvironmentForSoap;
        private bool? _enableReadoutInBackground;
        private bool? _enableAcousticFeedbackForReadoutInBackground;
        private bool? _showWarningIfUploadIsFailing;
        private bool? _playSoundIfUploadIsFailing;
        private bool? _autoPrintSplitTimes;
        private bool? _keepScreenOn;
        private DateTime? _lastCheckForNewEvents;
        private bool? _enableFeatureOcadImport;

        /// <summary>
        /// Read-only identifier created on demand. When nothing is stored, the loaded default makes
        /// the getter generate a new GUID and persist it, so the same value returns across restarts
        /// as long as the preferences file survives.
        /// </summary>
        public string AppFingerprint
        {
            get
            {
                if (_appFingerprint == null)
                {
                    _appFingerprint = LoadValue(nameof(AppFingerprint), string.Empty);
                    if (_appFingerprint == string.Empty)
                    {
                        _appFingerprint = Guid.NewGuid().ToString();
                        StoreValue(nameof(AppFingerprint), _appFingerprint);
                    }
                }
                return _appFingerprint;
            }
        }

        /// <summary>
        /// Defaults to 0 when never stored, and the setter persists the new number at once.
        /// </summary>
        public int StaticDataFormatVersion
        {
            get
            {
                if (_staticDataFormatVersion == null)
                {
                    _staticDataFormatVersion = LoadValue(nameof(StaticDataFormatVersion), 0);
                }
                return (int) _staticDataFormatVersion;
            }
            set
            {
                _staticDataFormatVersion = value;
                StoreValue(nameof(StaticDataFormatVersion), (int) _staticDataFormatVersion);
            }
        }

        /// <summary>
        /// Defaults to true, so diagnostics stay on until turned off; this class only stores the
        /// flag and does not pass it to Logger.
        /// </summary>
        public bool SendDiagnosticData
        {
            get
            {
                if (_sendDiagnosticData == null)
                {
                    _sendDiagnosticData = LoadValue(nameof(SendDiagnosticData), true);
                }
                return (bool) _sendDiagnosticData;
            }
            set
            {
                _sendDiagnosticData = value;
                StoreValue(nameof(SendDiagnosticData), (bool) _sendDiagnosticData);
            }
        }

        /// <summary>
        /// Empty when never set; the stored code is returned as is, without any check.
        /// </summary>
        public string DisplayLanguageCode
        {
            get
            {
                if (_displayLanguageCode == null)
                {
                    _displayLanguageCode = LoadValue(nameof(DisplayLanguageCode), string.Empty);
                }
                return _displayLanguageCode;
            }
            set
            {
                _displayLanguageCode = value;
                StoreValue(nameof(DisplayLanguageCode), _displayLanguageCode);
            }
        }

        /// <summary>
        /// Defaults to true until set otherwise.
        /// </summary>
        public bool ShowAppIntroOnStartup
        {
            get
            {
                if (_showAppIntroOnStartup == null)
                {
                    _showAppIntroOnStartup = LoadValue(nameof(ShowAppIntroOnStartup), true);
                }
                return (bool) _showAppIntroOnStartup;
            }
            set
            {
                _showAppIntroOnStartup = value;
                StoreValue(nameof(ShowAppIntroOnStartup), (bool) _showAppIntroOnStartup);
            }
        }

        /// <summary>
        /// This and the refresh token below default to empty and are kept as plain strings in the
        /// private preferences file.
        /// </summary>
        public string SportidentCenterUsername
        {
            get
            {
                if (_sportidentCenterUsername == null)
                {
                    _sportidentCenterUsername = LoadValue(nameof(SportidentCenterUsername), string.Empty);
                }
                return _sportidentCenterUsername;
            }
            set
            {
                _sportidentCenterUsername = value;
                StoreValue(nameof(SportidentCenterUsername), _sportidentCenterUsername);
            }
        }

        public string SportidentCenterOAuthRefreshToken
        {
            get
            {
                if (_sportidentCenterOAuthRefreshToken == null)
                {
                    _sportidentCenterOAuthRefreshToken = LoadValue(nameof(SportidentCenterOAuthRefreshToken), string.Empty);
                }
                return _sportidentCenterOAuthRefreshToken;
            }
            set
            {
                _sportidentCenterOAuthRefreshToken = value;
                StoreValue(nameof(SportidentCenterOAuthRefreshToken), _sportidentCenterOAuthRefreshToken);
            }
        }

        /// <summary>
        /// While UseManuallyEnteredSoapApiKey is on, reads return SoapApiKey and ignore this
        /// property's own stored value. The setter still writes this property's own key, so a value
        /// set in manual mode only reads back after manual mode is turned off.
        /// </summary>
        public string SportidentCenterSoapApiKey
        {
            get
            {
                if (UseManuallyEnteredSoapApiKey)
                {
                    return SoapApiKey;
                }

                if (_sportidentCenterSoapApiKey == null)
                {
                    _sportidentCenterSoapApiKey = LoadValue(nameof(SportidentCenterSoapApiKey), string.Empty);
                }
                return _sportidentCenterSoapApiKey;
            }
            set
            {
                _sportidentCenterSoapApiKey = value;
                StoreValue(nameof(SportidentCenterSoapApiKey), _sportidentCenterSoapApiKey);
            }
        }

        /// <summary>
        /// The manually entered key, empty by default; SportidentCenterSoapApiKey returns it while
        /// manual mode is on.
        /// </summary>
        public string SoapApiKey
        {
            get
            {
                if (_soapApiKey == null)
                {
                    _soapApiKey = LoadValue(nameof(SoapApiKey), string.Empty);
                }
                return _soapApiKey;
            }
            set
            {
                _soapApiKey = value;
                StoreValue(nameof(SoapApiKey), _soapApiKey);
            }
        }

        /// <summary>
        /// Defaults to false; like every setter here, it persists on each assignment even when the
        /// value is unchanged.
        /// </summary>
        public bool TestingEnabled
        {
            get
            {
                if (_testingEnabled == null)
                {
                    _testingEnabled = LoadValue(nameof(TestingEnabled), false);
                }
                return (bool) _testingEnabled;
            }
            set
            {
                _testingEnabled = value;
                StoreValue(nameof(TestingEnabled), (bool) _testingEnabled);
            }
        }

        /// <summary>
        /// Stored by enum name, not number, so renaming a member makes earlier stored values
        /// unreadable. A missing or unparsable string falls back to MiniReader, and that fallback
        /// is cached but not written back.
        /// </summary>
        public AppVariant AppVariant
        {
            get
            {
                if (!_appVariant.HasValue)
                {
                    string appVariantString = LoadValue(nameof(AppVariant), Application.AppVariant.MiniReader.ToString());
                    
                    AppVariant appVariant;
                    if (Enum.TryParse(appVariantString, out appVariant))
                    {
                        _appVariant = appVariant;    
                    }
                    else
                    {
                        _appVariant = Application.AppVariant.MiniReader;
                    }
                }

                return _appVariant.Value;
            }
            set
            {
                _appVariant = value;
                // ToString on the nullable gives the member name, which matches what the getter
                // parses.
                StoreValue(nameof(AppVariant), _appVariant.ToString());
            }
        }

        /// <summary>
        /// Defaults to empty, and an empty value is returned as is, so callers decide what an unset
        /// printer means.
        /// </summary>
        public string PrinterAddress
        {
            get
            {
                if (_printerAddress == null)
                {
                    _printerAddress = LoadValue(nameof(PrinterAddress), string.Empty);
                }
                return _printerAddress;
            }
            set
            {
                _printerAddress = value;
                StoreValue(nameof(PrinterAddress), _printerAddress);
            }
        }

        public string PrinterLabel
        {
            get
            {
                if (_printerLabel == null)
                {
                    _printerLabel = LoadValue(nameof(PrinterLabel), string.Empty);
                }
                return _printerLabel;
            }
            set
            {
                _printerLabel = value;
                StoreValue(nameof(PrinterLabel), _printerLabel);
            }
        }

        /// <summary>
        /// Kept as the enum's underlying int. A stored number is cast back without a range check,
        /// and the default is the enum value 0.
        /// </summary>
        public PrintJob.Codepage PrinterCodepage
        {
            get
            {
                if (!_printerCodepage.HasValue)
                {
                    _printerCodepage = (PrintJob.Codepage) LoadValue(nameof(PrinterCodepage), 0);
                }
                return (PrintJob.Codepage) _printerCodepage;
            }
            set
            {
                _printerCodepage = value;
                StoreValue(nameof(PrinterCodepage), (int) _printerCodepage);
            }
        }

        /// <summary>
        /// Defaults to false; nothing in this class forwards it to Logger.WriteLogFile, which is a
        /// separate static switch.
        /// </summary>
        public bool WriteLogFile
        {
            get
            {
                if (_writeLogFile == null)
                {
                    _writeLogFile = LoadValue(nameof(WriteLogFile), false);
                }
                return (bool)_writeLogFile;
            }
            set
            {
                _writeLogFile = value;
                StoreValue(nameof(WriteLogFile), (bool)_writeLogFile);
            }
        }

        /// <summary>
        /// Defaults to false when never stored.
        /// </summary>
        public bool DebuggingEnabled
        {
            get
            {
                if (_debuggingEnabled == null)
                {
                    _debuggingEnabled = LoadValue(nameof(DebuggingEnabled), false);
                }
                return (bool)_debuggingEnabled;
            }
            set
            {
                _debuggingEnabled = value;
                StoreValue(nameof(DebuggingEnabled), (bool)_debuggingEnabled);
            }
        }

        /// <summary>
        /// The four sync flags default to true, so every category syncs until it is switched off.
        /// </summary>
        public bool SyncCoursesAndMaps
        {
            get
            {
                if (_syncCoursesAndMaps == null)
                {
                    _syncCoursesAndMaps = LoadValue(nameof(SyncCoursesAndMaps), true);
                }
                return (bool)_syncCoursesAndMaps;
            }
            set
            {
                _syncCoursesAndMaps = value;
                StoreValue(nameof(SyncCoursesAndMaps), (bool)_syncCoursesAndMaps);
            }
        }

        public bool SyncStartlists
        {
            get
            {
                if (_syncStartlists == null)
                {
                    _syncStartlists = LoadValue(nameof(SyncStartlists), true);
                }
                return (bool)_syncStartlists;
            }
            set
            {
                _syncStartlists = value;
                StoreValue(nameof(SyncStartlists), (bool)_syncStartlists);
            }
        }

        public bool SyncResults
        {
            get
            {
                if (_syncResults == null)
                {
                    _syncResults = LoadValue(nameof(SyncResults), true);
                }
                return (bool)_syncResults;
            }
            set
            {
                _syncResults = value;
                StoreValue(nameof(SyncResults), (bool)_syncResults);
            }
        }

        public bool SyncCompetitorDatabases
        {
            get
            {
                if (_syncCompetitorDatabases == null)
                {
                    _syncCompetitorDatabases = LoadValue(nameof(SyncCompetitorDatabases), true);
                }
                return (bool)_syncCompetitorDatabases;
            }
            set
            {
                _syncCompetitorDatabases = value;
                StoreValue(nameof(SyncCompetitorDatabases), (bool)_syncCompetitorDatabases);
            }
        }

        /// <summary>
        /// Defaults to false. It also decides UseStagingEnvironmentForSoap whenever manual SOAP key
        /// mode is off.
        /// </summary>
        public bool UseStagingEnvironment
        {
            get
            {
                if (_useStagingEnvironment == null)
                {
                    _useStagingEnvironment = LoadValue(nameof(UseStagingEnvironment), false);
                }
                return (bool)_useStagingEnvironment;
            }
            set
            {
                _useStagingEnvironment = value;
                StoreValue(nameof(UseStagingEnvironment), (bool)_useStagingEnvironment);
            }
        }

        /// <summary>
        /// Defaults to a fixed base address when nothing is stored; any stored value replaces it
        /// without validation.
        /// </summary>
        public string SportidentCenterBaseUrl
        {
            get
            {
                if (_sportidentCenterBaseUrl == null)
                {
                    _sportidentCenterBaseUrl = LoadValue(nameof(SportidentCenterBaseUrl), "https://stamps-center.example");
                }
                return _sportidentCenterBaseUrl;
            }
            set
            {
                _sportidentCenterBaseUrl = value;
                StoreValue(nameof(SportidentCenterBaseUrl), _sportidentCenterBaseUrl);
            }
        }

        /// <summary>
        /// Defaults to false. It switches both SportidentCenterSoapApiKey and
        /// UseStagingEnvironmentForSoap to their manual-mode sources.
        /// </summary>
        public bool UseManuallyEnteredSoapApiKey
        {
            get
            {
                if (_useManuallyEnteredSoapApiKey == null)
                {
                    _useManuallyEnteredSoapApiKey = LoadValue(nameof(UseManuallyEnteredSoapApiKey), false);
                }
                return (bool) _useManuallyEnteredSoapApiKey;
            }
            set
            {
                _useManuallyEnteredSoapApiKey = value;
                StoreValue(nameof(UseManuallyEnteredSoapApiKey), (bool) _useManuallyEnteredSoapApiKey);
            }
        }

        /// <summary>
        /// With manual mode on, returns its own stored flag, which defaults to false; otherwise it
        /// mirrors UseStagingEnvironment. The setter always stores its own flag, which therefore
        /// only matters while manual mode is on, and the cache is only filled in manual mode.
        /// </summary>
        public bool UseStagingEnvironmentForSoap
        {
            get
            {
                if (UseManuallyEnteredSoapApiKey)
                {
                    if (_useStagingEnvironmentForSoap == null)
                    {
                        _useStagingEnvironmentForSoap = LoadValue(nameof(UseStagingEnvironmentForSoap), false);
                    }
                    return (bool) _useStagingEnvironmentForSoap;
                }
                return UseStagingEnvironment;
            }
            set
            {
                _useStagingEnvironmentForSoap = value;
                StoreValue(nameof(UseStagingEnvironmentForSoap), (bool)_useStagingEnvironmentForSoap);
            }
        }

        /// <summary>
        /// Defaults to false through the local variable; the load works the same way as for the
        /// other flags.
        /// </summary>
        public bool EnableReadoutInBackground
        {
            get
            {
                if (_enableReadoutInBackground == null)
                {
                    bool defaultValue = false;

                    _enableReadoutInBackground = LoadValue(nameof(EnableReadoutInBackground), defaultValue);
                }
                return (bool) _enableReadoutInBackground;
            }
            set
            {
                _enableReadoutInBackground = value;
                StoreValue(nameof(EnableReadoutInBackground), (bool) _enableReadoutInBackground);
            }
        }

        /// <summary>
        /// Stored separately from EnableReadoutInBackground, and nothing here ties the two
        /// together.
        /// </summary>
        public bool EnableAcousticFeedbackForReadoutInBackground
        {
            get
            {
                if (_enableAcousticFeedbackForReadoutInBackground == null)
                {
                    _enableAcousticFeedbackForReadoutInBackground = LoadValue(nameof(EnableAcousticFeedbackForReadoutInBackground), false);
                }
                return (bool)_enableAcousticFeedbackForReadoutInBackground;
            }
            set
            {
                _enableAcousticFeedbackForReadoutInBackground = value;
                StoreValue(nameof(EnableAcousticFeedbackForReadoutInBackground), (bool)_enableAcousticFeedbackForReadoutInBackground);
            }
        }

        /// <summary>
        /// Both upload-failure flags default to false and are stored separately.
        /// </summary>
        public bool ShowWarningIfUploadIsFailing
        {
            get
            {
                if (_showWarningIfUploadIsFailing == null)
                {
                    _showWarningIfUploadIsFailing = LoadValue(nameof(ShowWarningIfUploadIsFailing), false);
                }
                return (bool) _showWarningIfUploadIsFailing;
            }
            set
            {
                _showWarningIfUploadIsFailing = value;
                StoreValue(nameof(ShowWarningIfUploadIsFailing), (bool) _showWarningIfUploadIsFailing);
            }
        }

        public bool PlaySoundIfUploadIsFailing
        {
            get
            {
                if (_playSoundIfUploadIsFailing == null)
                {
                    _playSoundIfUploadIsFailing = LoadValue(nameof(PlaySoundIfUploadIsFailing), false);
                }
                return (bool)_playSoundIfUploadIsFailing;
            }
            set
            {
                _playSoundIfUploadIsFailing = value;
                StoreValue(nameof(PlaySoundIfUploadIsFailing), (bool)_playSoundIfUploadIsFailing);
            }
        }

        /// <summary>
        /// Defaults to false when never stored.
        /// </summary>
        public bool AutoPrintSplitTimes
        {
            get
            {
                if (_autoPrintSplitTimes == null)
                {
                    _autoPrintSplitTimes = LoadValue(nameof(AutoPrintSplitTimes), false);
                }
                return (bool)_autoPrintSplitTimes;
            }
            set
            {
                _autoPrintSplitTimes = value;
                StoreValue(nameof(AutoPrintSplitTimes), (bool)_autoPrintSplitTimes);
            }
        }

        /// <summary>
        /// Defaults to false when never stored.
        /// </summary>
        public bool KeepScreenOn
        {
            get
            {
                if (_keepScreenOn == null)
                {
                    _keepScreenOn = LoadValue(nameof(KeepScreenOn), false);
                }
                return (bool)_keepScreenOn;
            }
            set
            {
                _keepScreenOn = value;
                StoreValue(nameof(KeepScreenOn), (bool)_keepScreenOn);
            }
        }

        /// <summary>
        /// Defaults to DateTime.MinValue when never stored. Values are kept as an int through
        /// TimeHelper's Unix-time conversion, so after a reload the getter returns the DateTime
        /// rebuilt from that int, while within one instance it returns the cached value exactly as
        /// set.
        /// </summary>
        public DateTime LastCheckForNewEvents
        {
            get
            {
                if (_lastCheckForNewEvents == null)
                {
                    _lastCheckForNewEvents = LoadValue(nameof(LastCheckForNewEvents), DateTime.MinValue);
                }
                return (DateTime)_lastCheckForNewEvents;
            }
            set
            {
                _lastCheckForNewEvents = value;
                StoreValue(nameof(LastCheckForNewEvents), (DateTime)_lastCheckForNewEvents);
            }
        }

        /// <summary>
        /// Defaults to false when never stored.
        /// </summary>
        public bool EnableFeatureOcadImport
        {
            get
            {
                if (_enableFeatureOcadImport == null)
                {
                    _enableFeatureOcadImport = LoadValue(nameof(EnableFeatureOcadImport), false);
                }
                return (bool)_enableFeatureOcadImport;
            }
            set
            {
                _enableFeatureOcadImport = value;
                StoreValue(nameof(EnableFeatureOcadImport), (bool)_enableFeatureOcadImport);
            }
        }
        
        #region Save and Load helper methods.

        /// <summary>
        /// Each overload pairs a typed preference getter with the default to return when the key is
        /// absent. The key is always the property name, so renaming a property loses its stored
        /// value.
        /// </summary>
        private bool LoadValue(string name, bool defaultValue)
        {
            return GetPreferences().GetBoolean(name, defaultValue);
        }

        /// <summary>
        /// Apply updates the in-memory preferences at once and saves to disk in the background, so
        /// a setter does not wait on storage.
        /// </summary>
        private void StoreValue(string name, bool value)
        {
            GetPreferenceEditor().PutBoolean(name, value).Apply();
        }

        private int LoadValue(string name, int defaultValue)
        {
            return GetPreferences().GetInt(name, defaultValue);
        }

        private void StoreValue(string name, int value)
        {
            GetPreferenceEditor().PutInt(name, value).Apply();
        }

        private string LoadValue(string name, string defaultValue)
        {
            return GetPreferences().GetString(name, defaultValue);
        }

        private void StoreValue(string name, string value)
        {
            GetPreferenceEditor().PutString(name, value).Apply();
        }

        /// <summary>
        /// The default goes through the same int conversion as stored values, so an absent key
        /// comes back through the same path as a stored one.
        /// </summary>
        private DateTime LoadValue(string name, DateTime defaultValue)
        {
            var defaultUnixTime = (int)TimeHelper.GetUtcUnixTimeFromDateTime(defaultValue);
            return TimeHelper.GetUtcDateTimeFromUnixTime(GetPreferences().GetInt(name, defaultUnixTime));
        }

        /// <summary>
        /// Uses the same int conversion as the matching LoadValue, so both directions share one
        /// encoding.
        /// </summary>
        private void StoreValue(string name, DateTime value)
        {
            GetPreferenceEditor().PutInt(name, (int)TimeHelper.GetUtcUnixTimeFromDateTime(value)).Apply();
        }

        /// <summary>
        /// Looked up from the application context on every call instead of being kept in a field.
        /// </summary>
        private ISharedPreferences GetPreferences()
        {
            var context = Android.App.Application.Context;
            return context.GetSharedPreferences(SETTINGS_FILE_NAME, FileCreationMode.Private);
        }
        
        /// <summary>
        /// Opens a fresh editor for each store, so each StoreValue applies on its own.
        /// </summary>
        private ISharedPreferencesEditor GetPreferenceEditor()
        {
            var context = Android.App.Application.Context;
            ISharedPreferences preferences = context.GetSharedPreferences(SETTINGS_FILE_NAME, FileCreationMode.Private);
            return preferences.Edit();
        }

        #endregion
    }
}
