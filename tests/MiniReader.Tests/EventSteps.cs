using System;
using System.Linq;
using System.Text.RegularExpressions;
using AndroidStub;
using MiniReader.Activities;
using MiniReader.Application.Event;
using MiniReader.Entities.Event;

namespace MiniReader.Tests
{
	/// <summary>
	/// What a person does on the way to the event jobs, through the host as the console does it.
	/// </summary>
	internal static class EventSteps
	{
		/// <summary>Waits until the app shows the screen (events load on a thread of their own).</summary>
		public static T WaitFor<T>() where T : class
		{
			for (int i = 0; i < 100 && !(Host.Current is T); i++)
			{
				Host.Wait(50);
			}
			return Assert<T>(Host.Current);
		}

		private static T Assert<T>(object value) where T : class
		{
			return value as T ?? throw new Xunit.Sdk.XunitException("Expected " + typeof(T).Name + ", the screen is " + value?.GetType().Name);
		}

		/// <summary>Home FAB -> Competition, renamed in the Event tab; the setup stays open.</summary>
		public static EventRecord NewCompetition(string name)
		{
			Host.Tap("fab_newSessionOrEvent");
			Host.Tap("ll_newCompetition");
			WaitFor<AEventSetup>();
			Host.Tap("et_eventName");
			Host.Type("_etDialogInput", name);
			Host.DialogAction("positive");
			return EventManager.EventRecord;
		}

		/// <summary>Courses tab FAB -> AEditCourse -> save; the setup stays open on the Courses tab.</summary>
		public static void AddClass(string name, string controls)
		{
			Host.Tab(1);
			Host.Tap("buttonCreateNewClass");
			Host.Type("aecou_etClassName", name);
			Host.Type("aecou_etCourseControls", controls);
			Host.Menu("action_save");
		}

		/// <summary>A new competition with one class; the event's Registration tab shows.</summary>
		public static void CompetitionWithClass(string className, string controls)
		{
			NewCompetition(UniqueName("Competition"));
			AddClass(className, controls);
			Host.Back();
			Host.Tab(0);
		}

		public static string UniqueName(string prefix) => prefix + " " + Guid.NewGuid().ToString("N").Substring(0, 6);

		/// <summary>Registration FAB -> AEditCompetitor with the first class -> confirm.</summary>
		public static void Register(string cardNumber, string firstName, string familyName)
		{
			Host.Tap("btn_NewRegistration");
			Host.Type("aecp_et_cardNumber", cardNumber);
			Host.Type("aecp_et_firstName", firstName);
			Host.Type("aecp_et_familyName", familyName);
			Host.Select("aecp_sp_class", 0);
			Host.Menu("menuConfirm");
		}

		/// <summary>The position of the list row on screen that shows the text.</summary>
		public static int RowOf(string text)
		{
			Match match = Regex.Match(Host.Screen(), @"\[(\d+)\][>v]? " + Regex.Escape(text));
			return match.Success ? int.Parse(match.Groups[1].Value) : throw new Xunit.Sdk.XunitException("no row " + text + " on screen:\n" + Host.Screen());
		}

		public static EntryRecord Entry(string cardNumber)
		{
			return EventDatabase.GetEntryRecordsByCardNumber(EventManager.EventId, cardNumber).Single();
		}

		public static string Text(string idName)
		{
			return ((Android.Widget.TextView)Host.Find(idName)).Text;
		}
	}
}
