/*
 * Drives the settings screen and the user account screen through the Host stub. It checks that
 * each switch takes effect at once and is written to the app's shared-preferences XML file, and
 * that the factory reset deletes that file and brings back the defaults. Some settings are read
 * first and written back in finally, because every class in the phone collection shares one
 * PhoneFixture and its app state.
 */
using System.IO;
using System.Linq;
using Android.Views;
using AndroidStub;
using MiniReader.Activities;
using MiniReader.Application;
using Xunit;

namespace MiniReader.Tests
{
	[Collection(PhoneCollection.NAME)]
	public class PreferencesTests
	{
		private readonly PhoneFixture _phone;

		public PreferencesTests(PhoneFixture phone)
		{
			_phone = phone;
		}

		/// <summary>
		/// The preferences file is the XML file under the app's data directory in shared_prefs,
		/// named after Settings.SETTINGS_FILE_NAME.
		/// </summary>
		private string PreferencesFile => Path.Combine(_phone.DataDir, "shared_prefs", Settings.SETTINGS_FILE_NAME + ".xml");

		[Fact]
		public void SwitchesAreStoredAndTakeEffectUntilTheFactoryReset()
		{
			_phone.Home();
			string centerBaseUrl = AppManager.Settings.SportidentCenterBaseUrl;
			string printerAddress = AppManager.Settings.PrinterAddress;
			string printerLabel = AppManager.Settings.PrinterLabel;
			bool sendDiagnosticData = AppManager.Settings.SendDiagnosticData;
			try
			{
				Host.Menu("action_settings");
				Host.Check("as_sw_keepScreenOn", true);
				Host.Check("as_sw_autoPrintSplitTimes", true);
				// Toasts are counted from here, so only those raised by the next two changes are
				// measured.
				int toasts = Recorded.Toasts.Count;
				Host.Check("as_sw_sendDiagnosticData", false);
				Host.Select("as_sp_displayLanguage", 3);
				Assert.Equal(2, Recorded.Toasts.Count - toasts);
				// Turning the diagnostics switch off also turns off the Logger's flag, not only
				// the stored setting.
				Assert.False(Logger.SendDiagnosticData);
				Host.Back();
				Assert.True(MainThread.Invoke(() => Host.Current.Window.Flags.HasFlag(WindowManagerFlags.KeepScreenOn)));

				_phone.SignIn("runner", "runner-58-secret");
				Host.Menu("action_user_account");
				Host.Check("aua_swSyncResults", false);
				Host.Check("aua_swSyncCompetitorDatabases", false);
				Host.Back();
				// The stored file is checked for literal XML fragments: booleans as value
				// attributes, the language code as element text.
				string stored = File.ReadAllText(PreferencesFile);
				foreach (string preference in new[] { "\"KeepScreenOn\" value=\"true\"", "\"AutoPrintSplitTimes\" value=\"true\"", "\"SendDiagnosticData\" value=\"false\"",
					"\"DisplayLanguageCode\">cs<", "\"SyncResults\" value=\"false\"", "\"SyncCompetitorDatabases\" value=\"false\"" })
				{
					Assert.Contains(preference, stored);
				}

				// TestingEnabled is set before the reset and turned off again in finally.
				AppManager.Settings.TestingEnabled = true;
				Host.Menu("action_settings");
				Host.Tap("as_btn_resetSettingsToFactoryDefault");
				// The reset removes the whole preferences file, and the defaults then read back
				// are screen lock off, result sync on and an empty language code.
				Assert.False(File.Exists(PreferencesFile));
				Assert.False(AppManager.Settings.KeepScreenOn);
				Assert.True(AppManager.Settings.SyncResults);
				Assert.Equal("", AppManager.Settings.DisplayLanguageCode);
				Host.Back();
				Assert.False(MainThread.Invoke(() => Host.Current.Window.Flags.HasFlag(WindowManagerFlags.KeepScreenOn)));
			}
			finally
			{
				// Sign-out and the saved values go back even if an assertion failed, so later
				// tests start from the same settings.
				_phone.SignOut();
				AppManager.Settings.SportidentCenterBaseUrl = centerBaseUrl;
				AppManager.Settings.PrinterAddress = printerAddress;
				AppManager.Settings.PrinterLabel = printerLabel;
				AppManager.Settings.ShowAppIntroOnStartup = false;
				AppManager.Settings.TestingEnabled = false;
				AppManager.Settings.SendDiagnosticData = sendDiagnosticData;
				Logger.SendDiagnosticData = sendDiagnosticData;
			}
		}
	}
}
