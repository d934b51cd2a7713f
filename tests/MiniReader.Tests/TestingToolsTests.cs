/*
 * Drives the app through the phone fixture to switch on the testing tools with a typed command. It
 * then creates a competition, taps both test-data buttons on the Service tab, and checks the class
 * count, the stored and evaluated entries and the on-screen summary.
 */
using System.Linq;
using AndroidStub;
using MiniReader.Application;
using MiniReader.Application.Event;
using Xunit;

namespace MiniReader.Tests
{
	/// <summary>
	/// The testing tools: "set testing=1" typed as the user name, then the Service tab's test data.
	/// </summary>
	[Collection(PhoneCollection.NAME)]
	public class TestingToolsTests
	{
		private readonly PhoneFixture _phone;

		public TestingToolsTests(PhoneFixture phone)
		{
			_phone = phone;
		}

		[Fact]
		public void TestingCommandShowsTheTestDataButtonsThatAddAClassAndTenEvaluatedEntries()
		{
			_phone.Home();
			try
			{
				Host.Menu("action_user_account");
				Host.Type("wait_et_sportidentCenterlUsername", "set testing=1");
				Host.Tap("aua_btnSportidentCenterLogin");
				// Typing the command into the user-name field is what sets the flag, without any
				// real login.
				Assert.True(AppManager.Settings.TestingEnabled);
				Host.Back();

				EventSteps.NewCompetition(EventSteps.UniqueName("Testing"));
				Host.Tab(2);
				Host.Tap("fs_btn_testdata1");
				Host.Tap("fs_btn_testdata2");

				Assert.Equal(2, EventManager.EventRecord.ClassCourseData.Classes.Count);
				var entries = EventDatabase.GetAllEntryRecords(EventManager.EventId);
				Assert.Equal(10, entries.Count);
				Assert.Equal(10, EventManager.Results.EntriesCount);
				Assert.Contains("1 class / 10 competitors", Host.Screen());
			}
			finally
			{
				// The flag lives on the shared app settings, so it is cleared even when an
				// assertion fails.
				AppManager.Settings.TestingEnabled = false;
			}
		}
	}
}
