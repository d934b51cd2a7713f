using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AndroidStub;
using MiniReader.Application;
using MiniReader.Application.Event;
using MiniReader.Entities.Event;
using Xunit;

namespace MiniReader.Tests
{
	/// <summary>
	/// The app is static, as on a phone: it starts once per test run, through the start (stubs/Phone), in a fresh
	/// data folder. Every test that drives the app, or that needs the app's own start-up (the card data surrogates),
	/// is in this collection, so they run one after another. The app's Center setting points at the Center
	/// replacement, started once per test run.
	/// </summary>
	public class PhoneFixture : IDisposable
	{
		public string DataDir { get; }

		public CenterServer.Server Center { get; }

		/// <summary>The screen the first start showed.</summary>
		public Type FirstActivity { get; }

		/// <summary>The screen after the intro's pages (next, next, done).</summary>
		public Type ActivityAfterIntro { get; }

		public PhoneFixture()
		{
			DataDir = Path.Combine(Path.GetTempPath(), "minireader-tests-" + Guid.NewGuid().ToString("N"));
			Center = CenterServer.Server.Start();
			Phone.Phone.Start(DataDir, new Dictionary<string, string> { { nameof(Settings.SportidentCenterBaseUrl), Center.BaseUrl } });
			FirstActivity = Host.Current?.GetType();
			Host.Tap("btn_next");
			Host.Tap("btn_next");
			Host.Tap("btn_done");
			ActivityAfterIntro = Host.Current?.GetType();
		}

		/// <summary>Goes back to the home screen (the event list), as a person presses back.</summary>
		public void Home()
		{
			for (int i = 0; i < 10 && !(Host.Current is MiniReader.Activities.ASessionSelect); i++)
			{
				Host.Back();
			}
		}

		/// <summary>Signs in as the app's login dialog does, with the Center's events older than now already offered.</summary>
		public void SignIn(string user, string password)
		{
			AppManager.Settings.LastCheckForNewEvents = DateTime.Now;
			SportidentCenter.LoginWithCredentials(user, password);
			Assert.True(SportidentCenter.CurrentUser.SignedIn);
		}

		/// <summary>Signs out as the user account screen does.</summary>
		public void SignOut()
		{
			SportidentCenter.Logout();
			AppManager.Settings.SportidentCenterOAuthRefreshToken = string.Empty;
		}

		/// <summary>Opens a new competition (on its event setup) and links it with the Center by its Link button.</summary>
		public EventRecord OpenLinkedCompetition()
		{
			Home();
			Host.Tap("fab_newSessionOrEvent");
			Host.Tap("ll_newCompetition");
			Until(() => Host.Current is MiniReader.Activities.AEventSetup);
			Host.Tap("btn_linkWithCenter");
			Until(() => EventManager.EventRecord.EventSettings.IsLinkedWithCenter);
			return EventManager.EventRecord;
		}

		/// <summary>The number of the open dialog's item with this text, as the screen shows it.</summary>
		public static string DialogItem(string text)
		{
			string line = Host.Screen().Split('\n').Single(l => l.TrimEnd().EndsWith(": " + text) && l.TrimStart().StartsWith("item "));
			return line.Trim().Split(' ', ':')[1];
		}

		/// <summary>The view with that id in a list's row.</summary>
		public static Android.Views.View InRow(string listIdName, int row, string idName) =>
			MainThread.Invoke(() => ((Android.Views.ViewGroup)Host.Find(listIdName)).GetChildAt(row).FindViewById(Host.IdOf(idName)));

		/// <summary>Taps a shown, enabled view of a list's row, as a finger on that row's button.</summary>
		public static void TapInRow(string listIdName, int row, string idName)
		{
			var view = InRow(listIdName, row, idName);
			Host.Run(() =>
			{
				Assert.True(view.IsShown && view.Enabled, idName + " is not shown or disabled");
				view.PerformClick();
			});
		}

		/// <summary>Waits until the app's background work has made the condition true.</summary>
		public static void Until(Func<bool> condition, int timeoutMs = 5000)
		{
			for (int waited = 0; !condition(); waited += 20)
			{
				Assert.True(waited < timeoutMs, "timed out");
				Thread.Sleep(20);
			}
			Host.Idle();
		}

		public void Dispose() => Center.Stop();
	}

	[CollectionDefinition(NAME)]
	public class PhoneCollection : ICollectionFixture<PhoneFixture>
	{
		public const string NAME = "Phone";
	}
}
