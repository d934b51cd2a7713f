/*
 * Drives the app against the Center replacement. OpenCompetitionWithOcadFiles links a new
 * competition and uploads the seed OCAD files to its Center event. The first test downloads them
 * through the sync button, checks the imported classes, courses and map, and switches the map's
 * course overlays. The second test uses CheckForUpdates and uploads changed copies of the files.
 * It checks which files are fetched again and when the courses are imported. Each test ends with
 * CloseCompetition in finally, so the next test in the collection starts signed out and on the
 * home screen.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Android.Graphics;
using AndroidStub;
using MiniReader.Activities.Event;
using MiniReader.Adapters;
using MiniReader.Application;
using MiniReader.Application.Center;
using MiniReader.Application.Event;
using MiniReader.Testing;
using SkiaSharp;
using Xunit;

namespace MiniReader.Tests
{
	/// <summary>
	/// The courses and map that OCAD uploads to the Center event: download, import and the map with its overlays.
	/// </summary>
	[Collection(PhoneCollection.NAME)]
	public class OcadFilesTests
	{
		private static readonly string SEED_OCAD_FOLDER = System.IO.Path.Combine(AppContext.BaseDirectory, "CenterSeed", "ocad");

		private readonly PhoneFixture _phone;

		public OcadFilesTests(PhoneFixture phone)
		{
			_phone = phone;
		}

		/// <summary>A linked competition of the paid demo user, with the OCAD import on, whose Center event has OCAD's files.</summary>
		private int OpenCompetitionWithOcadFiles()
		{
			// CloseCompetition undoes the subscription, the sign-in and the feature switch set
			// here.
			CenterServer.Server.GiveSubscription(_phone.Center, 57);
			_phone.SignIn("demo", "demo-57-secret");
			AppManager.Settings.EnableFeatureOcadImport = true;
			int centerEventId = _phone.OpenLinkedCompetition().EventSettings.CenterEventId;
			CenterServer.Server.UploadOcadFiles(_phone.Center, centerEventId, SEED_OCAD_FOLDER);
			return centerEventId;
		}

		private void CloseCompetition()
		{
			AppManager.Settings.EnableFeatureOcadImport = false;
			CenterServer.Server.TakeSubscription(_phone.Center, 57);
			_phone.SignOut();
			_phone.Home();
		}

		/// <summary>
		/// The path depends on the event that is open now, so it is valid only while the
		/// competition opened by the test is current.
		/// </summary>
		private static string LocalFile(string folder, string name) =>
			System.IO.Path.Combine(Host.DataDir, "cache", "events", EventManager.EventId.ToString(), folder, name);

		[Fact]
		public void GettingNewDataDownloadsAndImportsTheCoursesAndTheMapShowsTheirOverlays()
		{
			OpenCompetitionWithOcadFiles();
			try
			{
				Host.Tab(2);
				// Sync on the first row of the Center tab starts the download, and the test waits
				// until a map can be shown, not only until the courses are there.
				PhoneFixture.TapInRow("fs_recyclerview", 0, "buttonSync");
				PhoneFixture.Until(() => OcadFileManager.IsMapAvailableForDisplay());

				var data = EventManager.EventRecord.ClassCourseData;
				// The unassigned class is left out, and names are sorted, so the order of the
				// dictionary does not matter.
				Assert.Equal(new[] { "D10", "D21", "H10", "H21" }, data.Classes.Values.Where(c => c.Id != Entities.Event.Class.UNASSIGNED_CLASS_ID).Select(c => c.Name).OrderBy(n => n));
				var longCourse = data.Courses[data.Classes.Values.Single(c => c.Name == "H21").CourseId];
				Assert.Equal("Long", longCourse.Name);
				var section = data.CourseSections[longCourse.DefaultCourseVariant.SectionIds[0]];
				Assert.Equal(new[] { "31", "33", "34", "32" }, section.ControlCodes);
				Assert.Equal(3400, section.LengthMeters);
				Assert.True(data.HasMapFile);

				Host.Menu("optionShowMap");
				Assert.IsType<AMap>(Host.Current);
				var map = (MapSubsamplingScaleImageView)Host.Find("mssiv_map");
				// Control 33 lies on the long course only; the overlay of all controls has it too.
				Assert.True(HasCourseColourNear(map, 672 + 12, 96));
				Host.Tap("fab_overlay");
				// DialogItem looks up the item's number by its text, so the test does not depend
				// on the order of the classes in the dialog.
				Host.DialogAction(PhoneFixture.DialogItem("D10"));
				Assert.False(HasCourseColourNear(map, 672 + 12, 96));
				Assert.True(HasCourseColourNear(map, 304 + 12, 232));
				Host.Tap("fab_overlay");
				Host.DialogAction(PhoneFixture.DialogItem("H21"));
				Assert.True(HasCourseColourNear(map, 672 + 12, 96));
				Host.Tap("fab_overlay");
				// After dialog item 0, no course colour is left at the point that the D10 overlay
				// had drawn.
				Host.DialogAction("0");
				Assert.False(HasCourseColourNear(map, 304 + 12, 232));
			}
			finally
			{
				CloseCompetition();
			}
		}

		/// <summary>Whether the shown frame has the courses' purple around this point of the map.</summary>
		private static bool HasCourseColourNear(MapSubsamplingScaleImageView map, float x, float y)
		{
			Bitmap frame = GraphicsHost.Draw(map);
			PointF point = MainThread.Invoke(() => map.SourceToViewCoord(x, y));
			for (int dx = -3; dx <= 3; dx++)
			{
				for (int dy = -3; dy <= 3; dy++)
				{
					if (frame.GetPixel((int)point.X + dx, (int)point.Y + dy) == unchecked((int)0xffa626ff))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Subscribes before starting the check, so a download that finishes at once still sets the
		/// event. The test fails if no download finishes within 5 s. The handler is removed in
		/// finally, so a later download does not call Set on this disposed event. Host.Idle then
		/// lets the work that the download posted run.
		/// </summary>
		private static void CheckForUpdates()
		{
			using (var done = new ManualResetEventSlim())
			{
				EventHandler completed = (sender, e) => done.Set();
				OcadFileManager.DownloadTaskCompleted += completed;
				try
				{
					OcadFileManager.SetEvent(EventManager.EventId);
					OcadFileManager.CheckForUpdatesAndStartDownloading();
					Assert.True(done.Wait(5000));
				}
				finally
				{
					OcadFileManager.DownloadTaskCompleted -= completed;
				}
			}
			Host.Idle();
		}

		[Fact]
		public void ANewIndexRevisionFetchesOnlyTheChangedFilesAndNewCoursesAwaitTheImportSnackbar()
		{
			int centerEventId = OpenCompetitionWithOcadFiles();
			string folder = Directory.CreateTempSubdirectory().FullName;
			try
			{
				// The first check fetches and imports everything, and its revisions and map write
				// time are the baseline for the steps below.
				CheckForUpdates();
				var data = EventManager.EventRecord.ClassCourseData;
				string indexRevision = data.ImportedIndexRevisionId;
				string coursesRevision = data.ImportedCoursesRevisionId;
				DateTime mapWritten = File.GetLastWriteTimeUtc(LocalFile("ocad-latest", "map-1.png"));

				// Nothing new: nothing is fetched again.
				CheckForUpdates();
				Assert.Equal(mapWritten, File.GetLastWriteTimeUtc(LocalFile("ocad-latest", "map-1.png")));
				Assert.Equal(indexRevision, EventManager.EventRecord.ClassCourseData.ImportedIndexRevisionId);

				// New courses, while the event has an entry: the long course is longer now; the map stays as it
				// was. They wait for the import snackbar of the map.
				Host.Run(() => TestDataGenerator.AddAndEvaluateRandomEntry());
				// The seed files are copied, so the changes below never touch the folder that
				// other tests upload.
				foreach (string file in Directory.GetFiles(SEED_OCAD_FOLDER))
				{
					File.Copy(file, System.IO.Path.Combine(folder, System.IO.Path.GetFileName(file)));
				}
				string courses = System.IO.Path.Combine(folder, "courses.xml");
				File.WriteAllText(courses, File.ReadAllText(courses).Replace("<Length>3400</Length>", "<Length>3600</Length>"));
				CenterServer.Server.UploadOcadFiles(_phone.Center, centerEventId, folder);
				CheckForUpdates();
				// The courses revision is unchanged, which shows that the new courses were
				// downloaded but not yet imported.
				Assert.Equal(coursesRevision, EventManager.EventRecord.ClassCourseData.ImportedCoursesRevisionId);
				// Opening the map shows the snackbar. Its action and the positive dialog answer
				// run the import, and Back leaves the map.
				Host.Menu("optionShowMap");
				Host.SnackbarAction();
				Host.DialogAction("positive");
				Host.Back();
				data = EventManager.EventRecord.ClassCourseData;
				Assert.NotEqual(coursesRevision, data.ImportedCoursesRevisionId);
				var longCourse = data.Courses.Values.Single(c => c.Name == "Long");
				Assert.Equal(3600, data.CourseSections[longCourse.DefaultCourseVariant.SectionIds[0]].LengthMeters);
				// The map was not fetched again, because its write time is still the first
				// download's.
				Assert.Equal(mapWritten, File.GetLastWriteTimeUtc(LocalFile("ocad-latest", "map-1.png")));

				// New map: fetched and shown; the courses are not imported again.
				coursesRevision = data.ImportedCoursesRevisionId;
				indexRevision = data.ImportedIndexRevisionId;
				DateTime coursesWritten = File.GetLastWriteTimeUtc(LocalFile("ocad-latest", "courses.xml"));
				using (var bitmap = new SKBitmap(800, 600))
				using (var file = File.Create(System.IO.Path.Combine(folder, "map-1.png")))
				{
					// The white image replaces the map in the copied folder, and the last assert
					// compares the shown map file's bytes with it.
					bitmap.Erase(SKColors.White);
					bitmap.Encode(SKEncodedImageFormat.Png, 100).SaveTo(file);
				}
				CenterServer.Server.UploadOcadFiles(_phone.Center, centerEventId, folder);
				CheckForUpdates();
				data = EventManager.EventRecord.ClassCourseData;
				Assert.Equal(coursesRevision, data.ImportedCoursesRevisionId);
				// A new index revision is imported while the courses revision stays, and
				// courses.xml keeps its write time.
				Assert.NotEqual(indexRevision, data.ImportedIndexRevisionId);
				Assert.Equal(coursesWritten, File.GetLastWriteTimeUtc(LocalFile("ocad-latest", "courses.xml")));
				Assert.Equal(File.ReadAllBytes(System.IO.Path.Combine(folder, "map-1.png")), File.ReadAllBytes(OcadFileManager.GetMapFilename()));
			}
			finally
			{
				// The temporary folder is removed before the competition is closed, whether or not
				// the asserts passed.
				Directory.Delete(folder, true);
				CloseCompetition();
			}
		}
	}
}
