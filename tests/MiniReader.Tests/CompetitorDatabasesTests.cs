/*
 * Checks how the competitor databases kept on the Center reach static.db and how local changes go
 * back. Each test gives user 57 a subscription, signs in as demo and deletes the local copy of
 * DATABASE, so the download starts from nothing. Finally, each test takes the subscription back
 * and signs out. The delta test calls WaitForASecondAfter before each change, so that the change
 * gets a later whole-second timestamp than the last sync.
 */
using System;
using System.Linq;
using System.Threading;
using Android.Widget;
using AndroidStub;
using MiniReader.Activities;
using MiniReader.Application;
using MiniReader.Application.Event;
using MiniReader.Helpers;
using Xunit;

namespace MiniReader.Tests
{
	/// <summary>
	/// The Center's competitor databases in static.db: download, deltas both ways.
	/// </summary>
	[Collection(PhoneCollection.NAME)]
	public class CompetitorDatabasesTests
	{
		/// <summary>The demo user's database in the Center's seed.</summary>
		private static readonly Guid DATABASE = new Guid("3f2b8c1e-5a47-4d2b-9c1e-0a6b7d8e9f01");

		private readonly PhoneFixture _phone;

		public CompetitorDatabasesTests(PhoneFixture phone)
		{
			_phone = phone;
		}

		/// <summary>
		/// Sorting the "first last" names makes the comparison with LocalNames independent of the
		/// order in which either side returns competitors.
		/// </summary>
		private static string[] CenterNames() => SportidentCenter.CompetitorDatabases.GetCompetitorDatabase(57, DATABASE).competitors
			.Select(c => c.firstName + " " + c.lastName).OrderBy(n => n).ToArray();

		private static string[] LocalNames() => StaticDatabase.GetCompetitorRecords(DATABASE)
			.Select(c => c.FirstName + " " + c.FamilyName).OrderBy(n => n).ToArray();

		/// <summary>Waits until the clock's second is past the time, as the Center and the sync compare seconds.</summary>
		private static void WaitForASecondAfter(DateTime time)
		{
			// ToUnixTimeSeconds drops the fraction: a time at second 12.4 gives 12, and the loop
			// ends once the clock reads 13, sleeping in 20 ms steps.
			long second = new DateTimeOffset(time.ToUniversalTime()).ToUnixTimeSeconds();
			while (DateTimeOffset.UtcNow.ToUnixTimeSeconds() <= second)
			{
				Thread.Sleep(20);
			}
		}

		[Fact]
		public void SynchronisingOnTheServiceTabDownloadsTheDatabasesForTheEventTab()
		{
			_phone.Home();
			Host.Tap("fab_newSessionOrEvent");
			Host.Tap("ll_newCompetition");
			PhoneFixture.Until(() => Host.Current is AEventSetup);
			StaticDatabase.DeleteCompetitorDatabaseRecord(DATABASE);
			CenterServer.Server.GiveSubscription(_phone.Center, 57);
			_phone.SignIn("demo", "demo-57-secret");
			try
			{
				Host.Tab(2);
				// Starts the sync of row 1; the test then waits both for the record to appear and
				// for the button to be enabled again before it asserts.
				PhoneFixture.TapInRow("fs_recyclerview", 1, "buttonSync");
				PhoneFixture.Until(() => StaticDatabase.GetCompetitorDatabaseRecord(DATABASE) != null);
				var button = PhoneFixture.InRow("fs_recyclerview", 1, "buttonSync");
				PhoneFixture.Until(() => MainThread.Invoke(() => button.Enabled));

				Assert.Equal("OK Demo members", StaticDatabase.GetCompetitorDatabaseRecord(DATABASE).Name);
				Assert.Equal(CenterNames(), LocalNames());
				Host.Tab(0);
				// The event tab's spinner now lists three entries;
				// RegistrationPicksACompetitorFromTheEventsDatabase selects index 2 for this
				// database.
				Assert.Equal(3, MainThread.Invoke(() => ((Spinner)Host.Find("sp_selectCompetitorDatabase")).Count));
			}
			finally
			{
				CenterServer.Server.TakeSubscription(_phone.Center, 57);
				_phone.SignOut();
			}
		}

		[Fact]
		public void RegistrationPicksACompetitorFromTheEventsDatabase()
		{
			_phone.Home();
			CenterServer.Server.GiveSubscription(_phone.Center, 57);
			_phone.SignIn("demo", "demo-57-secret");
			try
			{
				StaticDatabase.DeleteCompetitorDatabaseRecord(DATABASE);
				// Downloads through the manager directly rather than through the screen, to have
				// local records to pick from.
				CompetitorDatabaseManager.DownloadCompetitorDatabases();
				// Taking the last by first name gives a fixed choice whose first name is typed
				// into the search below.
				var picked = StaticDatabase.GetCompetitorRecords(DATABASE).OrderBy(c => c.FirstName).Last();
				EventSteps.NewCompetition(EventSteps.UniqueName("Database"));
				Host.Select("sp_selectCompetitorDatabase", 2);
				Assert.Equal(DATABASE, EventManager.EventRecord.EventSettings.CompetitorDatabaseId);
				EventSteps.AddClass("H21", "31 32");
				Host.Back();
				Host.Tab(0);

				Host.Tap("btn_NewRegistration");
				EventSteps.WaitFor<ASelectCompetitor>();
				Host.Type("et_searchInDatabase", picked.FirstName);
				// Row 0 of the filtered list opens the editor, whose card number, names and city
				// must match the picked record.
				Host.Row("lv_db", 0);
				EventSteps.WaitFor<AEditCompetitor>();
				Assert.Equal((picked.CardNumber, picked.FirstName, picked.FamilyName, picked.PersonalData.City),
					(EventSteps.Text("aecp_et_cardNumber"), EventSteps.Text("aecp_et_firstName"), EventSteps.Text("aecp_et_familyName"), EventSteps.Text("aecp_et_city")));
			}
			finally
			{
				CenterServer.Server.TakeSubscription(_phone.Center, 57);
				_phone.SignOut();
			}
		}

		[Fact]
		public void DeltasBringNewChangedAndDeletedCompetitorsAndPostLocalChangesBack()
		{
			CenterServer.Server.GiveSubscription(_phone.Center, 57);
			_phone.SignIn("demo", "demo-57-secret");
			try
			{
				StaticDatabase.DeleteCompetitorDatabaseRecord(DATABASE);
				CompetitorDatabaseManager.DownloadCompetitorDatabases();
				var local = StaticDatabase.GetCompetitorRecords(DATABASE);
				Assert.Equal(CenterNames(), LocalNames());

				// Another device changes the Center's database.
				WaitForASecondAfter(local.Max(c => c.LastModification));
				// The first two local records serve; one is changed and the other deleted.
				var changed = local[0];
				var deleted = local[1];
				var added = Guid.NewGuid();
				// The update is built the way another device would post it: one new competitor,
				// one changed competitor matched by uuid with a new first name and city, and one
				// deleted uuid.
				var update = new center.CompetitorDatabase() { uuid = ByteHelper.GuidToCenterUuid(DATABASE), name = "OK Demo members", type = "IMPORTED" };
				update.competitors.Add(new center.Competitor() { uuid = ByteHelper.GuidToCenterUuid(added), cardNumber = "8001009", firstName = "Nora", lastName = "New", personalData = new center.PersonalData() });
				update.competitors.Add(new center.Competitor() { uuid = ByteHelper.GuidToCenterUuid(changed.Id), cardNumber = changed.CardNumber, firstName = "Changed", lastName = changed.FamilyName, personalData = new center.PersonalData() { city = "Olten" } });
				update.deletedUuids.Add(ByteHelper.GuidToCenterUuid(deleted.Id));
				Assert.True(SportidentCenter.CompetitorDatabases.PostCompetitorDatabaseUpdate(57, update));

				// A second download applies the delta: the new competitor appears, the changed one
				// takes the Center's values and the deleted one reads back null.
				CompetitorDatabaseManager.DownloadCompetitorDatabases();
				Assert.Equal("Nora", StaticDatabase.GetCompetitorRecord(added, true).FirstName);
				Assert.Equal("Changed", StaticDatabase.GetCompetitorRecord(changed.Id, true).FirstName);
				Assert.Equal("Olten", StaticDatabase.GetCompetitorRecord(changed.Id, true).PersonalData.City);
				Assert.Null(StaticDatabase.GetCompetitorRecord(deleted.Id, true));
				Assert.Equal(CenterNames(), LocalNames());

				// A change made on this phone goes to the Center.
				WaitForASecondAfter(StaticDatabase.GetCompetitorDatabaseRecord(DATABASE, true).LastUpload);
				var record = StaticDatabase.GetCompetitorRecord(added, true);
				record.CardNumber = "8999999";
				StaticDatabase.UpdateCompetitorRecord(record);
				CompetitorDatabaseManager.UploadCompetitorDatabases();
				var onCenter = SportidentCenter.CompetitorDatabases.GetCompetitorDatabase(57, DATABASE).competitors.Single(c => c.uuid == added);
				Assert.Equal("8999999", onCenter.cardNumber);
			}
			finally
			{
				CenterServer.Server.TakeSubscription(_phone.Center, 57);
				_phone.SignOut();
			}
		}
	}
}
