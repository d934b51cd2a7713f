/*
 * Builds entries from punch lists and runs EventManager.Evaluation on them directly, against a
 * competition with class H21 on course 31 32 33 made in the constructor. xUnit creates a new
 * instance for each test, so each test gets its own competition and may change its mass start or
 * time resolution. Evaluate turns each (code, time) pair into a punch on Day, sets the card as the
 * entry's corrected data and returns the evaluated entry.
 */
using System;
using System.Linq;
using MiniReader.Application.Event;
using MiniReader.Entities.Event;
using SPORTident;
using Xunit;
using static MiniReader.Entities.Event.SplitTime;

namespace MiniReader.Tests
{
	/// <summary>
	/// The evaluation rules of EventManager.Evaluation that the readout and correction jobs rest on,
	/// on entries of a competition made through the screens.
	/// </summary>
	[Collection(PhoneCollection.NAME)]
	public class EvaluationTests
	{
		private static readonly DateTime Day = new DateTime(2027, 6, 1);
		private readonly Guid _classId;

		public EvaluationTests(PhoneFixture phone)
		{
			phone.Home();
			EventSteps.NewCompetition(EventSteps.UniqueName("Evaluation"));
			EventSteps.AddClass("H21", "31 32 33");
			_classId = EventManager.Classes.SelectClassIdByClassName("H21");
		}

		/// <summary>An entry of the class whose card (as corrected data) has these punches; "S"/"F" are start and finish.</summary>
		private EntryRecord Evaluate(Guid classId, params (string Code, string Time)[] punches)
		{
			// Start and finish punches get code 0; any other code is parsed as a number, so a code
			// other than S, F or digits throws.
			var card = new SportidentCard { Siid = "8100001" };
			foreach (var (code, time) in punches)
			{
				// Times are offsets from Day parsed invariantly, so "10:04:00" is 10:04 on that
				// day and fractions such as ".250" are kept.
				DateTime at = Day + TimeSpan.Parse(time, System.Globalization.CultureInfo.InvariantCulture);
				var punch = new CardPunchData(code == "S" || code == "F" ? 0 : uint.Parse(code), OperatingMode.Control, card.Siid, at);
				if (code == "S")
					card.StartPunch = punch;
				else if (code == "F")
					card.FinishPunch = punch;
				else
					card.ControlPunchList.Add(punch);
			}
			var entry = new EntryRecord { ClassId = classId };
			// The evaluation reads CardDataOverride, so the card does not need to come from a
			// readout.
			entry.ResultData.CardDataOverride = new CardData { SportidentCard = card };
			EventManager.Evaluation.EvaluateIndividualResult(entry);
			return entry;
		}

		[Fact]
		public void PunchesCountOnlyInTheCourseOrder()
		{
			// 33 comes too early, so the 32 after it counts, 33 is missing, and 33 and 34 are additional.
			EntryRecord entry = Evaluate(_classId, ("S", "10:00:00"), ("31", "10:04:00"), ("33", "10:06:00"), ("32", "10:09:00"), ("34", "10:12:00"), ("F", "10:15:00"));

			Assert.Equal(ResultStatus.MissingPunch, entry.ResultStatus);
			var controls = entry.ResultData.SplitTimes.Where(s => !s.IsStartPunch && !s.IsFinishPunch && s.ControlNumber != CLR && s.ControlNumber != CHK);
			Assert.Equal(new[] { "1:31:OK", ":33:Additional", "2:32:OK", "3:33:Missing", ":34:Additional" },
				controls.Select(s => s.ControlNumber + ":" + s.ControlCode + ":" + s.Status));
			// The split of 32 is measured from 31 at 10:04 and not from the early 33: 10:09 minus
			// 10:04 gives 5 minutes.
			Assert.Equal(TimeSpan.FromMinutes(5), entry.ResultData.SplitTimes.Single(s => s.ControlCode == "32" && s.Status == SplitTimeStatus.OK).DiffToPrevious);
			// The run time is still finish minus start, 10:15 minus 10:00, although the status is
			// MissingPunch.
			Assert.Equal(TimeSpan.FromMinutes(15), entry.ResultData.RunTime);
		}

		[Fact]
		public void StartComesFromTheOverrideTheMassStartOrTheCard()
		{
			(string, string)[] withoutStart = { ("31", "10:04:00"), ("32", "10:08:00"), ("33", "10:12:00"), ("F", "10:20:00") };
			// With no start punch and no mass start, the entry is MissingPunch.
			Assert.Equal(ResultStatus.MissingPunch, Evaluate(_classId, withoutStart).ResultStatus);

			// A mass start at 10:00 makes the same punches OK with 20 minutes, 10:20 minus 10:00.
			EventManager.EventRecord.ClassCourseData.Classes[_classId].MassStartTime = Day.AddHours(10);
			EntryRecord massStart = Evaluate(_classId, withoutStart);
			Assert.Equal((ResultStatus.OK, TimeSpan.FromMinutes(20)), (massStart.ResultStatus, massStart.ResultData.RunTime));
			Assert.Equal(SplitTimeSource.ClassMassStartTime, massStart.ResultData.SplitTimes.Single(s => s.IsStartPunch).Source);

			// A start override wins; the mass start stays as an additional start.
			var entry = new EntryRecord { ClassId = _classId, ResultData = massStart.ResultData };
			entry.ResultData.StartTimeOverride = Day.AddHours(10).AddMinutes(5);
			EventManager.Evaluation.EvaluateIndividualResult(entry);
			// 10:20 minus the 10:05 override gives 15 minutes.
			Assert.Equal(TimeSpan.FromMinutes(15), entry.ResultData.RunTime);
			Assert.Equal(new[] { SplitTimeStatus.OK, SplitTimeStatus.Additional }, entry.ResultData.SplitTimes.Where(s => s.IsStartPunch).Select(s => s.Status));

			// Without a course the finished run is Finished; a DidNotStart override drops splits and time.
			Assert.Equal(ResultStatus.Finished, Evaluate(Class.UNASSIGNED_CLASS_ID, ("S", "10:00:00"), ("F", "10:20:00")).ResultStatus);
			entry.ResultData.ResultStatusOverride = ResultStatus.DidNotStart;
			EventManager.Evaluation.EvaluateIndividualResult(entry);
			Assert.Equal((ResultStatus.DidNotStart, TimeSpan.MaxValue), (entry.ResultStatus, entry.ResultData.RunTime));
			Assert.Null(entry.ResultData.SplitTimes);
		}

		[Fact]
		public void ClockTimesAreCutToTheEventsTimeResolution()
		{
			(string, string)[] punches = { ("S", "10:00:00.250"), ("31", "10:04:00"), ("32", "10:08:00"), ("33", "10:12:00"), ("F", "10:17:12.987") };
			// At the resolution before the change, both clock times are cut to whole seconds:
			// 10:00:00 to 10:17:12 gives 17:12.
			Assert.Equal(TimeSpan.Parse("00:17:12"), Evaluate(_classId, punches).ResultData.RunTime);

			EventManager.EventRecord.RaceData.TimeResolution = TimeResolution.Deciseconds;
			// At deciseconds, 10:00:00.2 to 10:17:12.9 gives 17:12.7; the times are cut, not
			// rounded, since rounding .987 would give 13.0.
			Assert.Equal(TimeSpan.Parse("00:17:12.700"), Evaluate(_classId, punches).ResultData.RunTime);
		}
	}
}
