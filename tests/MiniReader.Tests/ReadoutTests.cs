/*
 * Runs whole readouts on the phone. Each test builds a competition or training through EventSteps.
 * It then feeds simulated cards with Phone.Phone.Execute as text commands listing start,
 * control@time and finish punches. Finally it checks the entries stored in EventDatabase and what
 * the screens show. xUnit makes a new instance for each test, so the constructor attaches the
 * station before every test and Dispose detaches it after.
 */
using System;
using System.Linq;
using AndroidStub;
using MiniReader.Activities;
using MiniReader.Application.Event;
using MiniReader.Entities.Event;
using Xunit;

namespace MiniReader.Tests
{
	/// <summary>
	/// Readout after the run, unknown cards, corrections, and the rules they rest on:
	/// class and course from a card, card reuse and the detection of a card read twice.
	/// </summary>
	[Collection(PhoneCollection.NAME)]
	public class ReadoutTests : IDisposable
	{
		private readonly PhoneFixture _phone;

		public ReadoutTests(PhoneFixture phone)
		{
			_phone = phone;
			_phone.Home();
			Phone.Phone.Execute("attach");
		}

		public void Dispose()
		{
			Phone.Phone.Execute("detach");
		}

		/// <summary>A competition with class H21 on 31 32 33 and the competitors given; the Readout tab shows.</summary>
		private static void Competition(params (string Card, string FirstName, string FamilyName)[] competitors)
		{
			// Every competition here has class H21 on 31 32 33, so only a card punching all three
			// in order and a finish is evaluated OK.
			EventSteps.CompetitionWithClass("H21", "31 32 33");
			foreach (var competitor in competitors)
			{
				EventSteps.Register(competitor.Card, competitor.FirstName, competitor.FamilyName);
			}
			Host.Tab(1);
		}

		private static void EditCompetitor(string name)
		{
			// The competitor's row is tapped only when the screen does not already show the name
			// after "v ", then the edit button opens the form.
			if (!Host.Screen().Contains("v " + name))
			{
				Host.Row("ListViewCompetitor", EventSteps.RowOf(name));
			}
			Host.Tap("button_edit");
		}

		private static void EditSplitTimes(string name)
		{
			EditCompetitor(name);
			Host.Tap("aecp_btn_editSplitTimes");
		}

		/// <summary>
		/// Seconds are always set to 0, so each time picked here is a whole minute.
		/// </summary>
		private static void PickTime(int hour, int minute)
		{
			Host.Select("hourPick", hour);
			Host.Select("minPick", minute);
			Host.Select("secPick", 0);
			Host.DialogAction("positive");
		}

		[Fact]
		public void CardsAreEvaluatedOkMissingPunchOrDnfAndACardReadTwiceIsNotStoredAgain()
		{
			Competition(("760001", "Anna", "Berg"), ("760002", "Bo", "Dahl"), ("760003", "Cia", "Falk"));

			// 10:00:00 to 10:20:00 with 31, 32 and 33 in order gives status OK and 20:00 run time.
			// The raw card data is stored under the id kept in the result.
			Phone.Phone.Execute("card 760001 start 10:00:00 31@10:05:00 32@10:09:00 33@10:14:00 finish 10:20:00");
			Assert.Equal(("Anna Berg", "20:00"), (EventSteps.Text("TextViewCompetitorName"), EventSteps.Text("TextViewResultString")));
			EntryRecord anna = EventSteps.Entry("760001");
			Assert.Equal(ResultStatus.OK, anna.ResultStatus);
			Assert.Equal(TimeSpan.FromMinutes(20), anna.ResultData.RunTime);
			Assert.NotNull(EventDatabase.GetCardDataRecord(anna.ResultData.CardDataRecordId));

			// The second card lacks 32, so a punch is missing; the third has all controls but no
			// finish, so it did not finish.
			Phone.Phone.Execute("card 760002 start 10:01:00 31@10:06:00 33@10:15:00 finish 10:22:00");
			Assert.Equal(ResultStatus.MissingPunch, EventSteps.Entry("760002").ResultStatus);
			Phone.Phone.Execute("card 760003 start 10:02:00 31@10:07:00 32@10:10:00 33@10:16:00");
			Assert.Equal(ResultStatus.DidNotFinish, EventSteps.Entry("760003").ResultStatus);
			Assert.Contains("Cia Falk | H21 | DNF", Host.Screen());

			// Reading the first card again only shows the already-read toast: still three entries,
			// and the same card data record.
			Phone.Phone.Execute("card 760001 start 10:00:00 31@10:05:00 32@10:09:00 33@10:14:00 finish 10:20:00");
			Assert.Equal(Host.Application.Resources.GetString(Resource.String.toast_cardAlreadyRead), Recorded.Toasts.Last());
			Assert.Equal(3, EventDatabase.GetAllEntryRecords(EventManager.EventId).Count);
			Assert.Equal(anna.ResultData.CardDataRecordId, EventSteps.Entry("760001").ResultData.CardDataRecordId);
		}

		[Fact]
		public void UnknownCardIsAssignedToAPickedEntryOrToOneEnteredByHand()
		{
			// Both are registered with card "0", so neither matches the card read next and the
			// assign screen opens.
			Competition(("0", "Dan", "Gren"), ("0", "Eva", "Holm"));

			Phone.Phone.Execute("card 770001 start 10:03:00 31@10:08:00 32@10:11:00 33@10:17:00 finish 10:24:00");
			Assert.IsType<AAssignCard>(Host.Current);
			// The search "gre" filters out the other runner; picking the remaining row gives that
			// entry the card number and its result.
			Host.Type("et_search", "gre");
			Assert.DoesNotContain("Eva Holm", Host.Screen());
			Host.Row("lv_list", EventSteps.RowOf("Dan Gren"));
			EntryRecord dan = EventSteps.Entry("770001");
			Assert.Equal(("Dan", ResultStatus.OK), (dan.FirstName, dan.ResultStatus));

			Phone.Phone.Execute("card 770002 start 10:04:00 31@10:09:00 32@10:12:00 33@10:18:00 finish 10:25:00");
			// Entering by hand opens the competitor form with the unknown card's number already
			// filled in.
			Host.Tap("ll_enterCompetitorManually");
			Assert.Equal("770002", EventSteps.Text("aecp_et_cardNumber"));
			Host.Type("aecp_et_firstName", "Fia");
			Host.Menu("menuConfirm");
			EntryRecord fia = EventSteps.Entry("770002");
			Assert.Equal(("Fia", ResultStatus.OK), (fia.FirstName, fia.ResultStatus));
			// Only the second runner still has card "0": the hand entry made a new competitor
			// rather than taking that one.
			Assert.Equal("0", EventSteps.Entry("0").CardNumber);
		}

		[Fact]
		public void CorrectedPunchesAndOverridesAreEvaluatedAgain()
		{
			Competition(("780001", "Bo", "Dahl"));
			Phone.Phone.Execute("card 780001 start 10:00:00 31@10:05:00 32@10:09:00 33@10:14:00 finish 10:20:00");

			EditSplitTimes("Bo Dahl");
			// Row 4 comes after the start and three controls. Moving it to 10:25 gives 25 minutes
			// and keeps the change as an override of the card data.
			Host.Row("aest_listView", 4);
			PickTime(10, 25);
			Host.Menu("aest_action_done");
			Host.Menu("menuConfirm");
			EntryRecord bo = EventSteps.Entry("780001");
			Assert.Equal((ResultStatus.OK, TimeSpan.FromMinutes(25)), (bo.ResultStatus, bo.ResultData.RunTime));
			Assert.NotNull(bo.ResultData.CardDataOverride);

			EditSplitTimes("Bo Dahl");
			// Deleting the control at index 2 leaves the course without one of its punches.
			Host.Tap("deleteControlImageView", 2);
			Host.Menu("aest_action_done");
			Host.Menu("menuConfirm");
			Assert.Equal(ResultStatus.MissingPunch, EventSteps.Entry("780001").ResultStatus);

			EditSplitTimes("Bo Dahl");
			// Resetting to the card data drops the override and brings back the 20 minutes read
			// from the card.
			Host.Tap("aest_button_resetToCardData");
			Host.Menu("aest_action_done");
			Host.Menu("menuConfirm");
			bo = EventSteps.Entry("780001");
			Assert.Equal((ResultStatus.OK, TimeSpan.FromMinutes(20)), (bo.ResultStatus, bo.ResultData.RunTime));
			Assert.Null(bo.ResultData.CardDataOverride);

			EditCompetitor("Bo Dahl");
			Host.Tap("aecp_et_startTime");
			// A start of 9:58 and a finish of 10:30 show 32:00 on the form before saving.
			// Evaluation index 4 then sets disqualified while the time is kept.
			PickTime(9, 58);
			Host.Tap("aecp_et_finishTime");
			PickTime(10, 30);
			Assert.Equal("32:00", EventSteps.Text("aecp_et_result"));
			Host.Select("aecp_sp_evaluation", 4);
			Host.Menu("menuConfirm");
			bo = EventSteps.Entry("780001");
			Assert.Equal((ResultStatus.Disqualified, TimeSpan.FromMinutes(32)), (bo.ResultStatus, bo.ResultData.RunTime));
			Assert.Contains("Bo Dahl | H21 | DSQ", Host.Screen());
		}

		[Fact]
		public void TrainingReadoutTakesTheClassOfTheCourseOrMakesOneAndCountsPastMidnight()
		{
			Host.Tap("fab_newSessionOrEvent");
			Host.Tap("ll_newTraining");
			Host.Tap("btn_startTraining");
			EventSteps.WaitFor<AEventDisplay>();
			string[] cards =
			{
				"card 790001 name Gus Holm start 18:00:00 41@18:04:00 42@18:07:00 finish 18:15:00",
				"card 790002 name Ida Sjo start 18:01:00 41@18:06:00 42@18:09:00 finish 18:17:00",
				"card 790003 name Jon Alm start 23:58:00 51@23:59:30 52@00:02:00 finish 00:05:00",
			};
			// The cards carry names and no one is registered, so each readout opens the form,
			// which is confirmed at once.
			foreach (string card in cards)
			{
				Phone.Phone.Execute(card);
				Host.Menu("menuConfirm");
			}

			ClassCourseData data = EventManager.EventRecord.ClassCourseData;
			Guid first = EventSteps.Entry("790001").ClassId;
			Assert.Equal(first, EventSteps.Entry("790002").ClassId);
			// Cards one and two punch 41 42 and share a class; card three punches 51 52 and gets a
			// class of its own.
			Assert.NotEqual(first, EventSteps.Entry("790003").ClassId);
			// Follows class to course to its default variant's first section, whose control codes
			// describe the course.
			string[] Controls(Guid classId) => data.CourseSections[data.Courses[data.Classes[classId].CourseId].DefaultCourseVariant.SectionIds[0]].ControlCodes;
			Assert.Equal(new[] { "41", "42" }, Controls(first));
			Assert.Equal(new[] { "51", "52" }, Controls(EventSteps.Entry("790003").ClassId));
			Assert.All(new[] { "790001", "790002", "790003" }, c => Assert.Equal(ResultStatus.OK, EventSteps.Entry(c).ResultStatus));
			// A punch after midnight counts on the next day.
			Assert.Equal(TimeSpan.FromMinutes(7), EventSteps.Entry("790003").ResultData.RunTime);
		}

		[Fact]
		public void ACardWithOtherPunchesIsReusedOnlyWhereTheEventAllowsIt()
		{
			Competition(("795001", "Kim", "Berg"));
			Phone.Phone.Execute("card 795001 start 10:00:00 31@10:05:00 32@10:09:00 33@10:14:00 finish 10:20:00");
			Host.Back();

			// With reuse off, the same card with other punches is refused with the card-in-use
			// error. After the dialog is closed the card still has a single entry.
			Phone.Phone.Execute("card 795001 start 11:00:00 31@11:05:00 finish 11:20:00");
			Assert.Contains(Host.Application.Resources.GetString(Resource.String.aed_cardNumberAlreadyUsedError), Host.Screen());
			Host.DialogAction("positive");
			Assert.Single(EventDatabase.GetEntryRecordsByCardNumber(EventManager.EventId, "795001"));

			Host.Menu("optionChangeEventData");
			// With reuse on in the event data, the card opens the form for a new competitor. 12:00
			// to 12:18 gives that entry 18 minutes, and the earlier entry is kept.
			Host.Check("sw_readoutSameSICard", true);
			Host.Back();
			Host.Tab(1);
			Phone.Phone.Execute("card 795001 start 12:00:00 31@12:05:00 32@12:09:00 33@12:14:00 finish 12:18:00");
			Host.Type("aecp_et_firstName", "Lo");
			Host.Menu("menuConfirm");
			var entries = EventDatabase.GetEntryRecordsByCardNumber(EventManager.EventId, "795001");
			Assert.Equal(new[] { "Kim", "Lo" }, entries.Select(e => e.FirstName).OrderBy(n => n));
			Assert.Equal(TimeSpan.FromMinutes(18), entries.Single(e => e.FirstName == "Lo").ResultData.RunTime);
		}
	}
}
