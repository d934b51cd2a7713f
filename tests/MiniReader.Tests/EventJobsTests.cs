/*
 * Creates trainings and competitions from the home screen, edits event data, classes and courses
 * through the setup screens, and checks each result both on screen and in events.db through
 * EventDatabase. Two tests run "attach" through Phone.Phone.Execute and "detach" in finally;
 * between these, "card" commands feed punches that the app takes in and evaluates. Names from
 * EventSteps.UniqueName keep each event apart from events left in the shared database by other
 * tests.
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
	/// The event jobs: each made through the screens, checked on the screen and in events.db.
	/// </summary>
	[Collection(PhoneCollection.NAME)]
	public class EventJobsTests
	{
		private readonly PhoneFixture _phone;

		public EventJobsTests(PhoneFixture phone)
		{
			_phone = phone;
		}

		/// <summary>
		/// Single throws when no event or more than one event has the name, so it needs the unique
		/// names.
		/// </summary>
		private static EventRecord Stored(string name) => EventDatabase.GetEventRecords().Single(r => r.Name == name);

		[Fact]
		public void TrainingIsStoredWithItsRulesAndOpens()
		{
			_phone.Home();
			string name = EventSteps.UniqueName("Training");
			Host.Tap("fab_newSessionOrEvent");
			Host.Tap("ll_newTraining");
			Host.Type("et_title", name);
			Host.Tap("btn_startTraining");

			EventSteps.WaitFor<AEventDisplay>();
			EventRecord stored = Stored(name);
			Assert.Equal(stored.Id, EventManager.EventId);
			// A training turns on course generation, class assignment and card reuse, and is
			// neither published nor linked; a competition has all three off, as the next test
			// shows.
			Assert.True(stored.EventSettings.AutoGenerateCourses && stored.EventSettings.AutoAssignClasses && stored.EventSettings.AllowCardReuse);
			Assert.False(stored.EventSettings.PublishResults || stored.EventSettings.IsLinkedWithCenter);
		}

		[Fact]
		public void CompetitionIsDatedAndOpensTheSetup()
		{
			_phone.Home();
			Host.Tap("fab_newSessionOrEvent");
			Host.Tap("ll_newCompetition");

			EventSteps.WaitFor<AEventSetup>();
			EventRecord stored = EventDatabase.GetEventRecords().Single(r => r.Id == EventManager.EventId);
			Assert.Equal(DateTime.Today, stored.StartDate.Date);
			Assert.Equal(DateTime.Today, stored.EndDate.Date);
			Assert.False(stored.EventSettings.AutoGenerateCourses || stored.EventSettings.AutoAssignClasses || stored.EventSettings.AllowCardReuse);
		}

		[Fact]
		public void OpenedEventIsLoadedAndDeletedEventIsGone()
		{
			_phone.Home();
			string name = EventSteps.UniqueName("Open");
			Guid id = EventSteps.NewCompetition(name).Id;
			EventSteps.AddClass("H21", "31 32");
			_phone.Home();

			// RowOf finds the event's list row by its name.
			Host.Row("listView_sessionEvents", EventSteps.RowOf(name));
			EventSteps.WaitFor<AEventDisplay>();
			Assert.Equal(id, EventManager.EventId);
			Assert.Contains(EventManager.Results.ResultLists.Values, l => l.ClassName == "H21");

			_phone.Home();
			// A long press and then a confirm deletes the event from both the list and the
			// database.
			Host.LongRow("listView_sessionEvents", EventSteps.RowOf(name));
			Host.DialogAction("positive");
			Assert.DoesNotContain(name, Host.Screen());
			Assert.DoesNotContain(EventDatabase.GetEventRecords(), r => r.Id == id);
		}

		[Fact]
		public void EventDataAndRulesAreSaved()
		{
			_phone.Home();
			string name = EventSteps.UniqueName("Rules");
			Guid id = EventSteps.NewCompetition(name).Id;

			// Each picked date is confirmed with the dialog's positive action before the next
			// field is tapped.
			Host.Tap("et_eventStartDate");
			Host.PickDate(new DateTime(2027, 6, 1));
			Host.DialogAction("positive");
			Host.Tap("et_eventEndDate");
			Host.PickDate(new DateTime(2027, 6, 3));
			Host.DialogAction("positive");
			Host.Check("sw_readPersonalData", false);
			Host.Check("sw_autoGenerateCourses", true);
			Host.Check("sw_autoAssignCourses", true);
			Host.Check("sw_readoutSameSICard", true);

			EventRecord stored = EventDatabase.GetEventRecords().Single(r => r.Id == id);
			Assert.Equal(name, stored.Name);
			Assert.Equal(new DateTime(2027, 6, 1), stored.StartDate);
			// The end is stored as the last second of the picked day, the picked date plus one day
			// minus one second; its milliseconds are dropped before comparing.
			Assert.Equal(new DateTime(2027, 6, 3).AddDays(1).AddSeconds(-1), stored.EndDate.AddMilliseconds(-stored.EndDate.Millisecond));
			Assert.Equal(stored.StartDate, stored.RaceData.ZeroTime);
			Assert.False(stored.EventSettings.ReadPersonalDataFromCard);
			Assert.True(stored.EventSettings.AutoGenerateCourses && stored.EventSettings.AutoAssignClasses && stored.EventSettings.AllowCardReuse);
		}

		[Fact]
		public void ClassAndCourseAreSavedReEvaluatedAndDeleted()
		{
			_phone.Home();
			EventSteps.NewCompetition(EventSteps.UniqueName("Classes"));
			Host.Tab(1);
			Host.Tap("buttonCreateNewClass");
			Host.Type("aecou_etClassName", "D45");
			Host.Type("aecou_etCourseLength", "3900");
			Host.Type("aecou_etCourseClimb", "85");
			// Spaces and commas both separate controls: "31 32,33" gives three controls, and 3900
			// m shows as 3.9 km.
			Host.Type("aecou_etCourseControls", "31 32,33");
			Host.Menu("action_save");
			Assert.Contains("D45 | 3.9 km / 85 m / 3 controls", Host.Screen());
			Guid classId = EventManager.Classes.SelectClassIdByClassName("D45");
			Guid courseId = EventManager.EventRecord.ClassCourseData.Classes[classId].CourseId;
			Assert.True(EventManager.Results.ResultLists.ContainsKey(classId));

			Phone.Phone.Execute("attach");
			try
			{
				Host.Back();
				Host.Tab(0);
				EventSteps.Register("710001", "Ulla", "Ek");
				Host.Tab(1);
				// The card misses 32, so while the course is 31 32 33 the entry is MissingPunch.
				Phone.Phone.Execute("card 710001 start 10:00:00 31@10:05:00 33@10:14:00 finish 10:20:00");
				Assert.Equal(ResultStatus.MissingPunch, EventSteps.Entry("710001").ResultStatus);

				// The course loses control 32: the class's entry is evaluated again.
				Host.Menu("optionChangeEventData");
				Host.Tab(1);
				Host.Row("listViewMap", EventSteps.RowOf("D45"));
				// Semicolons also separate controls; saving the course without 32 evaluates the
				// class's entry again, turning it OK both in the record and in the result list.
				Host.Type("aecou_etCourseControls", "31;33");
				Host.Menu("action_save");
				Assert.Equal(ResultStatus.OK, EventSteps.Entry("710001").ResultStatus);
				Assert.Equal(ResultStatus.OK, EventManager.Results.ResultLists[classId].ResultListItems.Single().EntryRecord.ResultStatus);

				Host.Tap("imageViewDeleteCourse", EventSteps.RowOf("D45"));
				Host.DialogAction("positive");
				Assert.DoesNotContain("D45", Host.Screen());
				Assert.False(EventManager.EventRecord.ClassCourseData.Classes.ContainsKey(classId));
				Assert.False(EventManager.Results.ResultLists.ContainsKey(classId));
				// Another class may use the course.
				Assert.True(EventManager.EventRecord.ClassCourseData.Courses.ContainsKey(courseId));
			}
			finally
			{
				Phone.Phone.Execute("detach");
			}
		}

		[Fact]
		public void CourseIsLearnedFromACard()
		{
			_phone.Home();
			EventSteps.NewCompetition(EventSteps.UniqueName("Learn"));
			Phone.Phone.Execute("attach");
			try
			{
				Host.Tab(1);
				Host.Tap("buttonCreateNewClass");
				Host.Type("aecou_etClassName", "Open");
				// While the class editor is open, a read card fills in the controls, with the
				// repeated 36 taken once, giving 31;36;37.
				Phone.Phone.Execute("card 720001 start 10:00:00 31@10:05:00 36@10:09:00 36@10:09:30 37@10:12:00 finish 10:20:00");
				Assert.Equal("31;36;37", EventSteps.Text("aecou_etCourseControls"));

				Host.Menu("action_save");
				Guid courseId = EventManager.EventRecord.ClassCourseData.Classes[EventManager.Classes.SelectClassIdByClassName("Open")].CourseId;
				Course course = EventManager.EventRecord.ClassCourseData.Courses[courseId];
				// The saved course's first section holds the same three codes in the same order.
				Assert.Equal(new[] { "31", "36", "37" }, EventManager.EventRecord.ClassCourseData.CourseSections[course.DefaultCourseVariant.SectionIds[0]].ControlCodes);
			}
			finally
			{
				Phone.Phone.Execute("detach");
			}
		}
	}
}
