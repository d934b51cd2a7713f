/*
 * Registers competitors through the AEditCompetitor form and through the card reader before the
 * start, and deletes one from the registration list. Field errors are read from each
 * TextInputLayout's Error and compared with the app's string resources, so the tests match
 * whatever text those resources hold. Each test creates its own competition with
 * EventSteps.CompetitionWithClass.
 */
using System;
using System.Linq;
using Android.Support.Design.Widget;
using AndroidStub;
using MiniReader.Activities;
using MiniReader.Application.Event;
using MiniReader.Entities.Event;
using Xunit;

namespace MiniReader.Tests
{
	/// <summary>
	/// Registration before the start and the field checks of AEditCompetitor.
	/// </summary>
	[Collection(PhoneCollection.NAME)]
	public class RegistrationTests
	{
		private readonly PhoneFixture _phone;

		public RegistrationTests(PhoneFixture phone)
		{
			_phone = phone;
		}

		private static string Error(string idName) => ((TextInputLayout)Host.Find(idName)).Error;

		private static string Text(int resourceId) => Host.Application.Resources.GetString(resourceId);

		[Fact]
		public void HandEntryIsSavedAndBadFieldsAreRefusedWithTheFormsMessage()
		{
			_phone.Home();
			EventSteps.CompetitionWithClass("H21", "31 32");
			Host.Tap("btn_NewRegistration");
			// Each save attempt below fixes the last error and makes the next field wrong; this
			// card number has a letter in it.
			Host.Type("aecp_et_cardNumber", "12a45");
			Host.Type("aecp_et_firstName", "Anna");
			Host.Menu("menuConfirm");
			Assert.Equal(Text(Resource.String.act_aec_errorValidationCardNumberInvalid), Error("aecp_til_cardNumber"));

			Host.Type("aecp_et_cardNumber", "730001");
			Host.Type("aecp_et_firstName", " ");
			Host.Menu("menuConfirm");
			Assert.Equal(Text(Resource.String.act_aec_errorValidationFirstName), Error("aecp_til_firstName"));

			Host.Type("aecp_et_firstName", "Anna");
			// 1875 is refused as a year of birth, and the form stays open.
			Host.Type("aecp_et_yearOfBirth", "1875");
			Host.Menu("menuConfirm");
			Assert.Equal(Text(Resource.String.act_aec_errorValidationYearOfBirth), Error("aecp_til_yearOfBirth"));
			Assert.IsType<AEditCompetitor>(Host.Current);

			Host.Type("aecp_et_yearOfBirth", "1990");
			Host.Type("aecp_et_familyName", "Berg");
			Host.Type("aecp_et_club", "OK Linne");
			// Sex index 1 is stored as "F"; class index 0 is H21, the only class.
			Host.Select("aecp_sp_sex", 1);
			Host.Select("aecp_sp_class", 0);
			Host.Menu("menuConfirm");
			Assert.IsType<AEventDisplay>(Host.Current);
			EntryRecord entry = EventSteps.Entry("730001");
			Assert.Equal(("Anna", "Berg", "OK Linne", "1990", "F"), (entry.FirstName, entry.FamilyName, entry.PersonalData.Organisation, entry.PersonalData.YearOfBirth, entry.PersonalData.Sex));
			Guid classId = EventManager.Classes.SelectClassIdByClassName("H21");
			Assert.Equal(classId, entry.ClassId);
			// Without a readout the status is Auto, and the new entry is already the single item
			// of its class's result list.
			Assert.Equal(ResultStatus.Auto, entry.ResultStatus);
			Assert.Equal(entry.Id, EventManager.Results.ResultLists[classId].ResultListItems.Single().EntryRecord.Id);

			// Without card reuse a card number belongs to one competitor.
			Host.Tap("btn_NewRegistration");
			Host.Type("aecp_et_cardNumber", "730001");
			Host.Type("aecp_et_firstName", "Karl");
			Host.Menu("menuConfirm");
			Assert.Equal(Text(Resource.String.act_aec_errorValidationCardAlreadyUsed), Error("aecp_til_cardNumber"));
			// The refused form is left with Back, unsaved.
			Host.Back();
		}

		[Fact]
		public void CardBeforeTheStartFillsTheFormOrRegistersDirectly()
		{
			_phone.Home();
			EventSteps.CompetitionWithClass("D21", "31 32");
			Phone.Phone.Execute("attach");
			try
			{
				// Asking for personal data (the competition's default): the form opens filled from the card.
				Phone.Phone.Execute("card 740001 name Eva Lind");
				Assert.IsType<AEditCompetitor>(Host.Current);
				Assert.Equal(("740001", "Eva", "Lind"), (EventSteps.Text("aecp_et_cardNumber"), EventSteps.Text("aecp_et_firstName"), EventSteps.Text("aecp_et_familyName")));
				Host.Menu("menuConfirm");
				Assert.Equal("Eva", EventSteps.Entry("740001").FirstName);

				Host.Menu("optionChangeEventData");
				// With personal data no longer asked for and courses assigned automatically, a
				// card on the Registration tab (tab 0) saves the competitor at once. The name
				// comes from the card, and the entry joins its class's results.
				Host.Check("sw_askForPersonalData", false);
				Host.Check("sw_autoAssignCourses", true);
				Host.Back();
				Host.Tab(0);
				Phone.Phone.Execute("card 740002 name Per Ås");
				Assert.IsType<AEventDisplay>(Host.Current);
				EntryRecord entry = EventSteps.Entry("740002");
				Assert.Equal(("Per", "Ås"), (entry.FirstName, entry.FamilyName));
				Assert.Contains("Per Ås", Host.Screen());
				Assert.Contains(EventManager.Results.ResultLists[entry.ClassId].ResultListItems, i => i.EntryRecord.Id == entry.Id);
			}
			finally
			{
				// Detaching in finally keeps the station from staying attached when an assertion
				// fails.
				Phone.Phone.Execute("detach");
			}
		}

		[Fact]
		public void DeletedCompetitorIsGoneFromListDatabaseAndResults()
		{
			_phone.Home();
			EventSteps.CompetitionWithClass("H35", "31 32");
			EventSteps.Register("750001", "Anna", "Berg");
			EventSteps.Register("750002", "Bo", "Dahl");
			Guid id = EventSteps.Entry("750002").Id;

			Host.Row("registration_listView", EventSteps.RowOf("Bo Dahl"));
			Host.Tap("buttonRegistrationitemDelete");
			// After confirmation the entry is gone from the list, from the database and from the
			// results, where only card 750001 is left.
			Host.DialogAction("positive");

			Assert.DoesNotContain("Bo Dahl", Host.Screen());
			Assert.Null(EventDatabase.GetEntryRecord(id, true));
			Assert.Equal("750001", EventManager.Results.ResultLists[EventManager.Classes.SelectClassIdByClassName("H35")].ResultListItems.Single().EntryRecord.CardNumber);
		}
	}
}
