/*
 * Ranks a class of five runners from four card readouts and lists the one without a result. The
 * runners are registered first, then the station is attached only while the cards are read on the
 * Readout tab. Afterwards the Results tab is checked on screen and in EventManager.Results.
 */
using System;
using System.Linq;
using AndroidStub;
using MiniReader.Application.Event;
using Xunit;

namespace MiniReader.Tests
{
	/// <summary>
	/// Results and missing runners: the class list ranked with ties, and who has no result yet.
	/// </summary>
	[Collection(PhoneCollection.NAME)]
	public class ResultsTests
	{
		private readonly PhoneFixture _phone;

		public ResultsTests(PhoneFixture phone)
		{
			_phone = phone;
		}

		[Fact]
		public void ClassListIsRankedWithTiesAndRunnersWithoutResultAreListed()
		{
			_phone.Home();
			EventSteps.NewCompetition(EventSteps.UniqueName("Results"));
			EventSteps.AddClass("H21", "31 32");
			// A class without runners: the Results page, made off screen beside the Readout tab, lists it too.
			EventSteps.AddClass("D21", "31 34");
			Host.Back();
			Host.Tab(0);
			string[] names = { "Anna", "Bo", "Cia", "Dan", "Eva" };
			for (int i = 0; i < names.Length; i++)
			{
				// Card numbers are "80000" plus the index, 800000 to 800004; 800004 is never read.
				EventSteps.Register("80000" + i, names[i], "Ek");
			}
			Phone.Phone.Execute("attach");
			try
			{
				Host.Tab(1);
				// 10:00 to 10:20 and 10:02 to 10:22 both give 20:00 and share first place, and
				// 10:03 to 10:24 gives 21:00 and third. The fourth card lacks 31, so it is a
				// mispunch.
				Phone.Phone.Execute("card 800000 start 10:00:00 31@10:05:00 32@10:09:00 finish 10:20:00");
				Phone.Phone.Execute("card 800001 start 10:02:00 31@10:06:00 32@10:10:00 finish 10:22:00");
				Phone.Phone.Execute("card 800002 start 10:03:00 31@10:07:00 32@10:12:00 finish 10:24:00");
				Phone.Phone.Execute("card 800003 start 10:04:00 32@10:12:00 finish 10:19:00");
			}
			finally
			{
				Phone.Phone.Execute("detach");
			}

			Host.Tab(2);
			Host.Row("lv_results", EventSteps.RowOf("H21"));
			string screen = Host.Screen();
			Assert.Contains("4 of 5 competitors finished", screen);
			Assert.Contains("D21", screen);
			Assert.Contains("1. | Anna Ek | 20:00", screen);
			Assert.Contains("1. | Bo Ek | 20:00", screen);
			Assert.Contains("3. | Cia Ek | 21:00", screen);
			Assert.Contains("Dan Ek | Mispunch", screen);
			var positions = EventManager.Results.ResultLists[EventManager.Classes.SelectClassIdByClassName("H21")].ResultListItems.Select(i => i.Position);
			// Tied runners share a position and the next one counts both; runners without a valid
			// result have position 0.
			Assert.Equal(new[] { 1, 1, 3, 0, 0 }, positions);

			Host.Tap("bt_listMissingCompetitors");
			Assert.Contains("H21 / 1 competitor without result\nEva Ek", EventSteps.Text("tv_missingResults"));
			Host.DialogAction("positive");
		}
	}
}
