/*
 * Runs the Center-backed jobs through the screens: linking a new competition after a login dialog,
 * importing an unlinked Center event, switching publication, opening Center pages and the results
 * export, uploading log files, and saving and loading the demo database. Each test signs in as
 * "runner" (id 58) or "demo" (id 57). Tests that need a subscription give one to user 57 first and
 * take it back in finally. Every test signs out in finally, leaving the shared phone signed out
 * for the next test. The checks read both the app's records in the event database and the Center's
 * own view of the event or files.
 */
using System;
using System.Linq;
using AndroidStub;
using MiniReader.Activities;
using MiniReader.Application;
using MiniReader.Application.Event;
using Xunit;

namespace MiniReader.Tests
{
	/// <summary>
	/// The jobs that the Center serves: importing and linking events, publication settings.
	/// </summary>
	[Collection(PhoneCollection.NAME)]
	public class CenterJobsTests
	{
		private readonly PhoneFixture _phone;

		public CenterJobsTests(PhoneFixture phone)
		{
			_phone = phone;
		}

		[Fact]
		public void LinkingAfterTheLoginDialogCreatesTheEventOnTheCenterWithItsOwner()
		{
			_phone.Home();
			Host.Tap("fab_newSessionOrEvent");
			Host.Tap("ll_newCompetition");
			// Until polls, so the test goes on only once the new competition's setup screen is
			// current.
			PhoneFixture.Until(() => Host.Current is AEventSetup);
			try
			{
				Host.Tap("btn_linkWithCenter");
				Host.Type("m_username", "runner");
				Host.Type("m_password", "runner-58-secret");
				Host.Tap("m_loginAccept");
				// While the link runs, a second tap cannot create the event on the Center again.
				Assert.False(Host.Find("btn_linkWithCenter").Enabled);
				PhoneFixture.Until(() => EventManager.EventRecord.EventSettings.IsLinkedWithCenter);

				// Reads the record back from the event database, so the owner fields are shown to
				// be saved and not only held in memory.
				var settings = EventDatabase.GetEventRecord(EventManager.EventId).EventSettings;
				Assert.Equal(58, settings.OwnerId);
				Assert.Equal("runner", settings.OwnerLoginName);
				var centerEvent = SportidentCenter.Event.GetEvent(settings.CenterEventId);
				Assert.Equal(EventManager.EventRecord.Name, centerEvent.name);
				// The Center event's linkedWithApp holds the app's fingerprint, which ties the
				// event to this app.
				Assert.Equal(AppManager.Settings.AppFingerprint, centerEvent.linkedWithApp);
			}
			finally
			{
				_phone.SignOut();
			}
		}

		[Fact]
		public void ImportingACenterEventClaimsItAndOpensItsSetup()
		{
			_phone.SignIn("runner", "runner-58-secret");
			try
			{
				// A random suffix keeps the name apart from events that earlier runs left on the
				// Center, since DialogItem picks the list entry by its name.
				string name = "Import " + Guid.NewGuid().ToString("N").Substring(0, 8);
				// An event made on the Center's website, not linked with any app.
				int centerEventId = SportidentCenter.Event.CreateEvent(name, new DateTime(2026, 6, 20), new DateTime(2026, 6, 21), "UTC").id;
				_phone.Home();
				Host.Tap("fab_newSessionOrEvent");
				Host.Tap("ll_openEvent");
				Host.DialogAction(PhoneFixture.DialogItem(name));
				PhoneFixture.Until(() => Host.Current is AEventSetup && EventManager.EventRecord.Name == name);

				Assert.Equal(centerEventId, EventManager.EventRecord.EventSettings.CenterEventId);
				Assert.Equal(new DateTime(2026, 6, 20), EventManager.EventRecord.StartDate);
				// The end date is compared by Date only, because the stored end carries a time
				// within the day, as EventDataAndRulesAreSaved shows.
				Assert.Equal(new DateTime(2026, 6, 21), EventManager.EventRecord.EndDate.Date);
				Assert.Equal(AppManager.Settings.AppFingerprint, SportidentCenter.Event.GetEvent(centerEventId).linkedWithApp);
				// Once it is claimed, the event no longer appears among the Center's events that
				// are not linked with an app.
				Assert.DoesNotContain(SportidentCenter.Event.GetEventsNotLinkedWithApp(0, 100, true), e => e.id == centerEventId);
			}
			finally
			{
				_phone.SignOut();
			}
		}

		[Fact]
		public void PublicationSwitchesChangeTheCenterEventAndPublishTheResults()
		{
			CenterServer.Server.GiveSubscription(_phone.Center, 57);
			_phone.SignIn("demo", "demo-57-secret");
			try
			{
				var record = _phone.OpenLinkedCompetition();
				Host.Check("sw_isPublic", true);
				Host.Check("sw_publishResults", true);
				// Waits on ResultsPublicUrl, which is filled in once the switches' Center calls
				// have returned, so the asserts below run after them.
				PhoneFixture.Until(() => EventManager.EventRecord.EventSettings.ResultsPublicUrl != null);

				var centerEvent = SportidentCenter.Event.GetEvent(record.EventSettings.CenterEventId);
				Assert.True(centerEvent.isPublic);
				Assert.True(centerEvent.publishResults);
				Assert.Equal(centerEvent.shortUrl, EventManager.EventRecord.EventSettings.ResultsPublicUrl);
				Assert.True(EventManager.EventRecord.EventSettings.HasPublishedResults);
				// UpToDate shows that the results were uploaded, not only that the switches were
				// saved.
				Assert.Equal(Entities.Event.EventRecord.UploadState.UpToDate, EventManager.EventRecord.ResultsUploadState);
			}
			finally
			{
				CenterServer.Server.TakeSubscription(_phone.Center, 57);
				_phone.SignOut();
			}
		}

		[Fact]
		public void CenterPagesOpenWithTheTokenAndTheResultsPageDownloadsAFileWithIt()
		{
			CenterServer.Server.GiveSubscription(_phone.Center, 57);
			_phone.SignIn("demo", "demo-57-secret");
			try
			{
				int centerEventId = _phone.OpenLinkedCompetition().EventSettings.CenterEventId;
				Host.Check("sw_publishResults", true);
				PhoneFixture.Until(() => EventManager.EventRecord.EventSettings.ResultsPublicUrl != null);

				Host.Tap("btn_manageEvent");
				Assert.IsType<ASportidentCenter>(Host.Current);
				WebHost.WaitIdle();
				// The expected URL reads AccessToken at the time of the assert, so it checks that
				// the page was opened with the token current then, in kiosk mode, with the token
				// in the fragment.
				Assert.Equal(_phone.Center.BaseUrl + "/admin/events/" + centerEventId + "?kioskMode=true#bearerToken=" + SportidentCenter.AccessToken, WebHost.LastPage.Url);
				Assert.Contains("Event " + centerEventId + ": " + EventManager.EventRecord.Name, WebHost.LastPage.Text);
				Host.Back();
				// The first Back leaves the Center page and the second leaves the setup; Until
				// then waits for the event display.
				Host.Back();
				PhoneFixture.Until(() => Host.Current is AEventDisplay);

				Host.Tab(2);
				// The export goes through the menu, the export button and a confirm dialog, with a
				// wait on the web host before and after the confirm, since the download runs
				// there.
				Host.Tap("fab_menu");
				Host.Tap("fab_export");
				WebHost.WaitIdle();
				Host.DialogAction("positive");
				WebHost.WaitIdle();
				var download = WebHost.Downloads.Last();
				Assert.Equal(200, download.StatusCode);
				Assert.Matches("^results-.*\\.html$", System.IO.Path.GetFileName(download.File));
				// The file's heading holds the event name, so the download is this event's results
				// page.
				Assert.Contains("<h1>" + EventManager.EventRecord.Name + "</h1>", System.IO.File.ReadAllText(download.File));
				Host.Back();
			}
			finally
			{
				CenterServer.Server.TakeSubscription(_phone.Center, 57);
				_phone.SignOut();
			}
		}

		[Fact]
		public void LogFilesGoToTheUsersCenterFilesOnceSignedInAndTheSentOnesAreDeleted()
		{
			// Plants an earlier run's log file before the test and forces WriteLogFile on; finally
			// restores the old setting.
			string log = System.IO.Path.Combine(AppManager.PrivateFolderPath, "log", "20260101_120000.txt");
			System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(log));
			System.IO.File.WriteAllText(log, "An earlier run's log");
			bool writeLogFile = AppManager.Settings.WriteLogFile;
			AppManager.Settings.WriteLogFile = true;
			try
			{
				_phone.Home();
				Host.Menu("action_settings");
				int toasts = Recorded.Toasts.Count;
				Host.Tap("as_btn_uploadLogFile");
				// While signed out, the upload is refused with exactly one toast and the file
				// stays.
				Assert.Equal("Sign in to upload the log file.", Recorded.Toasts.Skip(toasts).Single());
				Assert.True(System.IO.File.Exists(log));

				_phone.SignIn("runner", "runner-58-secret");
				Host.Tap("as_btn_uploadLogFile");
				// After the upload, the local file is gone and the Center holds the same text
				// under the user's logs folder with the same file name.
				Assert.False(System.IO.File.Exists(log));
				Assert.Equal("An earlier run's log", System.Text.Encoding.UTF8.GetString(SportidentCenter.GetUserFile(58, "logs/20260101_120000.txt")));
				Host.Back();
			}
			finally
			{
				AppManager.Settings.WriteLogFile = writeLogFile;
				_phone.SignOut();
			}
		}

		[Fact]
		public void TheDemoUserSavesAndLoadsTheEventDatabaseOnTheCenterAndOthersSeeNoDemo()
		{
			_phone.Home();
			_phone.SignIn("runner", "runner-58-secret");
			try
			{
				Host.Menu("action_settings");
				// For runner the demo section is hidden; it is used only after signing in as demo.
				Assert.False(MainThread.Invoke(() => Host.Find("as_ll_demo").IsShown));
				Host.Back();

				_phone.SignIn("demo", "demo-57-secret");
				Host.Menu("action_settings");
				Host.Tap("as_btn_saveDemo");
				Host.DialogAction("positive");
				byte[] saved = SportidentCenter.GetUserFile(57, "o-app-demo/events.db");
				// A SQLite file begins with this header text, so the saved bytes are a database
				// file.
				Assert.Equal("SQLite format 3", System.Text.Encoding.ASCII.GetString(saved, 0, 15));

				int toasts = Recorded.Toasts.Count;
				Host.Tap("as_btn_loadDemo");
				Host.DialogAction("positive");
				Assert.Equal("Demo database loaded.", Recorded.Toasts.Skip(toasts).Single());
				// Loading writes the saved bytes back over the local event database file
				// unchanged.
				Assert.Equal(saved, System.IO.File.ReadAllBytes(AppManager.EventDatabasePath));
				Host.Back();
			}
			finally
			{
				_phone.SignOut();
			}
		}
	}
}
