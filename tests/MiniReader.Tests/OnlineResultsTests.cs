/*
 * Tests result uploads to the Center replacement. The upload is started by a change or by the sync
 * button. The tests cover the upload state through a subscription being taken and given back, and
 * the public results page, share link, QR code and printed receipt. The last test builds the
 * upload directly with OnlineResults and checks its definitions, entries and ranking. Tests that
 * sign in take the subscription back and sign out in finally, and they run in the phone collection
 * one after another. OpenPublishingCompetition runs the given results work on the host before
 * publishing is switched on, then waits for the public URL.
 */
using System;
using System.Linq;
using Android.Content;
using AndroidStub;
using MiniReader.Activities;
using MiniReader.Activities.Event;
using MiniReader.Application;
using MiniReader.Application.Event;
using MiniReader.Entities.Event;
using MiniReader.Testing;
using Xunit;

namespace MiniReader.Tests
{
	/// <summary>
	/// Results on the Center: the upload, its state, the public page and what the upload is built from.
	/// </summary>
	[Collection(PhoneCollection.NAME)]
	public class OnlineResultsTests
	{
		private readonly PhoneFixture _phone;

		public OnlineResultsTests(PhoneFixture phone)
		{
			_phone = phone;
		}

		/// <summary>
		/// A linked competition of the paid demo user, on its event setup, with what the action adds to it
		/// before it publishes its results.
		/// </summary>
		private void OpenPublishingCompetition(Action addResults = null)
		{
			CenterServer.Server.GiveSubscription(_phone.Center, 57);
			_phone.SignIn("demo", "demo-57-secret");
			_phone.OpenLinkedCompetition();
			if (addResults != null)
			{
				Host.Run(addResults);
			}
			Host.Check("sw_publishResults", true);
			PhoneFixture.Until(() => EventManager.EventRecord.EventSettings.ResultsPublicUrl != null);
		}

		/// <summary>A finisher in the class, read out with the given run time from 10:00.</summary>
		private static void AddFinisher(Guid classId, string cardNumber, string lastName, int runSeconds)
		{
			var start = new DateTime(2026, 5, 16, 10, 0, 0);
			var card = TestDataGenerator.CreateSportidentCard(cardNumber, DateTime.MinValue, DateTime.MinValue, start,
				new uint[] { 31, 32 }, new[] { start.AddSeconds(runSeconds / 3), start.AddSeconds(2 * runSeconds / 3) }, start.AddSeconds(runSeconds));
			TestDataGenerator.AddAndEvaluateTestEntry(classId, "Eva", lastName, "1990", "OK Test", card);
		}

		[Fact]
		public void ResultsAreUploadedThreeSecondsAfterAChangeAndByTheUploadButton()
		{
			OpenPublishingCompetition();
			try
			{
				int revision = EventManager.EventRecord.EventSettings.ResultsRevision;
				Host.Run(() =>
				{
					TestDataGenerator.AddAndEvaluateRandomEntry();
					EventManager.Results.UpdateResultLists();
				});
				// The state turns OutOfDate as soon as the result lists are updated. The wait
				// allows 6000 ms instead of the default 5000 ms for the delayed upload to make it
				// UpToDate.
				Assert.Equal(EventRecord.UploadState.OutOfDate, EventManager.EventRecord.ResultsUploadState);
				PhoneFixture.Until(() => EventManager.EventRecord.ResultsUploadState == EventRecord.UploadState.UpToDate, 6000);
				Assert.True(EventManager.EventRecord.EventSettings.ResultsRevision > revision);

				revision = EventManager.EventRecord.EventSettings.ResultsRevision;
				// Only toasts shown after this count are searched, so a toast from the automatic
				// upload cannot satisfy the check.
				int toasts = Recorded.Toasts.Count;
				Host.Tab(2);
				PhoneFixture.TapInRow("fs_recyclerview", 0, "buttonSync");
				PhoneFixture.Until(() => EventManager.EventRecord.EventSettings.ResultsRevision > revision);
				PhoneFixture.Until(() => Recorded.Toasts.Skip(toasts).Contains("Results uploaded."));
			}
			finally
			{
				CenterServer.Server.TakeSubscription(_phone.Center, 57);
				_phone.SignOut();
			}
		}

		[Fact]
		public void PublishedResultsOpenAsKioskPageShareAsLinkShowAsQrCodeAndStandOnTheReceipt()
		{
			OpenPublishingCompetition(() =>
			{
				// The class is saved with the event record before the finisher is added. A run of
				// 1500 s is the 0:25:00 that the kiosk page must show.
				var cls = TestDataGenerator.AddClassToEventRecord(EventManager.EventRecord, "H21", new[] { "31", "32" }, 2500, 80);
				EventDatabase.UpdateEventRecord(EventManager.EventRecord, EventDatabase.EventRecordUpdateType.ClassCourseData);
				AddFinisher(cls.Id, "8123456", "Kiosk", 1500);
				EventManager.Results.UpdateResultLists();
			});
			try
			{
				string url = EventManager.EventRecord.EventSettings.ResultsPublicUrl;
				Host.Back();
				PhoneFixture.Until(() => Host.Current is AEventDisplay);
				Host.Tab(2);

				Host.Tap("fab_menu");
				Host.Tap("fab_showOnlineResults");
				Assert.IsType<ASportidentCenter>(Host.Current);
				WebHost.WaitIdle();
				Assert.Equal(url + "?kioskMode=true", WebHost.LastPage.Url);
				Assert.Equal(200, WebHost.LastPage.StatusCode);
				Assert.Contains("Eva Kiosk", WebHost.LastPage.Text);
				Assert.Contains("0:25:00", WebHost.LastPage.Text);
				Host.Back();

				Host.Tap("fab_menu");
				Host.Tap("fab_share");
				// Sharing goes through a chooser intent, and the send intent with the text is
				// carried in its ExtraIntent.
				Intent chooser = Host.OtherIntents.Last();
				var share = (Intent)chooser.GetParcelableExtra(Intent.ExtraIntent);
				Assert.Equal(Intent.ActionSend, share.Action);
				Assert.Contains("\n" + url + "\n", share.GetStringExtra(Intent.ExtraText));

				Host.Tap("fab_menu");
				Host.Tap("fab_qr_code");
				Assert.IsType<AQrCode>(Host.Current);
				Assert.Equal(url, DecodeQrCode(GraphicsHost.ImageOf((Android.Widget.ImageView)Host.Find("iv_qrcode"))));
				Host.Back();

				// The split-time receipt of a published event carries the results link.
				Host.Tab(1);
				// The first competitor on the Registration tab is selected, and printing must add
				// a new job before the receipt is read.
				Host.Row("ListViewCompetitor", 0);
				int jobs = PrinterHost.Jobs.Count;
				Host.Tap("button_print");
				PhoneFixture.Until(() => PrinterHost.Jobs.Count > jobs);
				PrinterHost.WaitIdle();
				string receipt = PrinterHost.Printed();
				Assert.Contains("Eva Kiosk", receipt);
				Assert.Contains("\n" + url + "\n", receipt);
				Assert.Contains("[qr " + url + "]", receipt);
			}
			finally
			{
				CenterServer.Server.TakeSubscription(_phone.Center, 57);
				_phone.SignOut();
			}
		}

		/// <summary>
		/// Takes the lowest byte of each ARGB pixel, which is its blue value, as the grey level.
		/// This is enough for the black and white QR image. The whole bitmap is decoded as a
		/// luminance-only source through a HybridBinarizer.
		/// </summary>
		private static string DecodeQrCode(Android.Graphics.Bitmap bitmap)
		{
			var luminances = new byte[bitmap.Width * bitmap.Height];
			for (int y = 0; y < bitmap.Height; y++)
			{
				for (int x = 0; x < bitmap.Width; x++)
				{
					luminances[y * bitmap.Width + x] = (byte)(bitmap.GetPixel(x, y) & 0xff);
				}
			}
			var source = new ZXing.PlanarYUVLuminanceSource(luminances, bitmap.Width, bitmap.Height, 0, 0, bitmap.Width, bitmap.Height, false);
			return new ZXing.QrCode.QRCodeReader().decode(new ZXing.BinaryBitmap(new ZXing.Common.HybridBinarizer(source))).Text;
		}

		[Fact]
		public void UploadStateIsUpToDateUntilAChangeAndTheUnpaidAccountIsRefused()
		{
			CenterServer.Server.GiveSubscription(_phone.Center, 57);
			_phone.SignIn("demo", "demo-57-secret");
			try
			{
				_phone.OpenLinkedCompetition();
				// An upload without publishing succeeds and sets the state to UpToDate, but gives
				// no public link.
				Assert.True(EventManager.Results.TryToUploadResults(null));
				int revision = EventManager.EventRecord.EventSettings.ResultsRevision;
				Assert.Equal(EventRecord.UploadState.UpToDate, EventManager.EventRecord.ResultsUploadState);
				// Uploaded, not published: no public link.
				Assert.Null(EventManager.EventRecord.EventSettings.ResultsPublicUrl);
				Assert.False(SportidentCenter.Event.GetEvent(EventManager.EventRecord.EventSettings.CenterEventId).hasPublishedResults);

				Host.Run(() =>
				{
					TestDataGenerator.AddAndEvaluateRandomEntry();
					EventManager.Results.UpdateResultLists();
				});
				Assert.Equal(EventRecord.UploadState.OutOfDate, EventManager.EventRecord.ResultsUploadState);

				// Unpaid, the owner of the linked event is refused by the app.
				CenterServer.Server.TakeSubscription(_phone.Center, 57);
				_phone.SignIn("demo", "demo-57-secret");
				Assert.False(EventManager.Results.TryToUploadResults(null));
				// The refused upload leaves the state at OutOfDate.
				Assert.Equal(EventRecord.UploadState.OutOfDate, EventManager.EventRecord.ResultsUploadState);

				// Paid again, the next upload is the Center's next revision: the refused one never reached it.
				CenterServer.Server.GiveSubscription(_phone.Center, 57);
				_phone.SignIn("demo", "demo-57-secret");
				Assert.True(EventManager.Results.TryToUploadResults(null));
				Assert.Equal(revision + 1, EventManager.EventRecord.EventSettings.ResultsRevision);
			}
			finally
			{
				CenterServer.Server.TakeSubscription(_phone.Center, 57);
				_phone.SignOut();
			}
		}

		[Fact]
		public void OnlineResultsHoldClassesCoursesControlsEntriesAndRankedResults()
		{
			// This competition is not linked. OnlineResults is built on the host thread, right
			// after the result lists are updated, and the results are read afterwards.
			_phone.Home();
			Host.Tap("fab_newSessionOrEvent");
			Host.Tap("ll_newCompetition");
			PhoneFixture.Until(() => Host.Current is AEventSetup);
			center.Results results = null;
			Host.Run(() =>
			{
				var cls = TestDataGenerator.AddClassToEventRecord(EventManager.EventRecord, "D21", new[] { "31", "32" }, 2500, 80);
				EventDatabase.UpdateEventRecord(EventManager.EventRecord, EventDatabase.EventRecordUpdateType.ClassCourseData);
				AddFinisher(cls.Id, "8000001", "Slow", 1800);
				AddFinisher(cls.Id, "8000002", "Fast", 1500);
				AddFinisher(cls.Id, "8000003", "Tied", 1500);
				EventManager.Results.UpdateResultLists();
				results = new OnlineResults(EventManager.EventRecord, EventManager.Results.ResultLists).GetResults();
			});

			var definition = results.eventDefinition;
			Assert.Equal(EventManager.EventRecord.Name, definition.eventInfo.name);
			var classDefinition = Assert.Single(definition.classes).Value;
			Assert.Equal("D21", classDefinition.name);
			var course = definition.courses[classDefinition.course];
			// Distance and climb are the 2500 and 80 given when the class was added.
			Assert.Equal(2500u, course.distance);
			Assert.Equal(80u, course.climb);
			// Start - 31 - 32 - Finish: three legs between four controls.
			Assert.Equal(3, course.sections.Length);
			Assert.Equal(new uint[] { 31 }, definition.controls[31].internalCodeNumbers);
			uint start = definition.sections[course.sections[0]].fromControl;
			uint finish = definition.sections[course.sections[2]].toControl;
			// Start and finish get codes of 1000000 or more that differ from each other, while
			// control 31 keeps its own code.
			Assert.True(start >= 1000000 && finish >= 1000000 && start != finish);
			Assert.Equal(31u, definition.sections[course.sections[0]].toControl);

			Assert.Equal(3, results.entries.Count);
			var fast = results.entries.Single(e => e.Value.lastName == "Fast");
			Assert.Equal(new uint[] { 8000002 }, fast.Value.cards);
			Assert.Equal("OK Test", fast.Value.club);
			var fastResult = results.individualResults[fast.Key];
			Assert.Equal(center.IndividualStatus.Ok, fastResult.status);
			// Times are in milliseconds. The finish is 1500 s and so 1500000, and the leg from 31
			// to 32 is 1000 - 500 = 500 s and so 500000.
			Assert.Equal(1500000u, fastResult.sectionResults[course.sections[2]].cumulativeTime);
			Assert.Equal(500000u, fastResult.sectionResults[course.sections[1]].time);

			// Ranked by time as a chain from its head; the tie shares first place and the next is third.
			var list = Assert.Single(results.resultLists).Value;
			// The list is walked from its head through next. The nextPosDiff of 0 between the tied
			// pair and of 2 to Slow give places 1, 1 and 3.
			var first = list.resultItems[list.head];
			var second = list.resultItems[first.next];
			Assert.Equal("Slow", results.entries[second.next].lastName);
			Assert.Equal(0u, first.nextPosDiff);
			Assert.Equal(2u, second.nextPosDiff);
			Assert.Equal(new[] { "Fast", "Tied" }, new[] { results.entries[list.head].lastName, results.entries[first.next].lastName }.OrderBy(n => n));
		}
	}
}
