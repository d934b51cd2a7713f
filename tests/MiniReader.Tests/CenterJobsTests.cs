using System;
using System.Linq;
using AndroidStub;
using MiniReader.Activities;
using MiniReader.Application;
using MiniReader.Application.Event;
using Xunit;

namespace MiniReader.Tests
{
	/// <summary>
	/// The jobs that the Center serves: importing and linking events, publication settings.
	/// </summary>
	[Collection(PhoneCollection.NAME)]
	public class CenterJobsTests
	{
		private readonly PhoneFixture _phone;

		public CenterJobsTests(PhoneFixture phone)
		{
			_phone = phone;
		}

		[Fact]
		public void LinkingAfterTheLoginDialogCreatesTheEventOnTheCenterWithItsOwner()
		{
			_phone.Home();
			Host.Tap("fab_newSessionOrEvent");
			Host.Tap("ll_newCompetition");
			PhoneFixture.Until(() => Host.Current is AEventSetup);
			try
			{
				Host.Tap("btn_linkWithCenter");
				Host.Type("m_username", "runner");
				Host.Type("m_password", "runner-58-secret");
				Host.Tap("m_loginAccept");
				PhoneFixture.Until(() => EventManager.EventRecord.EventSettings.IsLinkedWithCenter);

				var settings = EventDatabase.GetEventRecord(EventManager.EventId).EventSettings;
				Assert.Equal(58, settings.OwnerId);
				Assert.Equal("runner", settings.OwnerLoginName);
				var centerEvent = SportidentCenter.Event.GetEvent(settings.CenterEventId);
				Assert.Equal(EventManager.EventRecord.Name, centerEvent.name);
				Assert.Equal(AppManager.Settings.AppFingerprint, centerEvent.linkedWithApp);
			}
			finally
			{
				_phone.SignOut();
			}
		}

		[Fact]
		public void ImportingACenterEventClaimsItAndOpensItsSetup()
		{
			_phone.SignIn("runner", "runner-58-secret");
			try
			{
				string name = "Import " + Guid.NewGuid().ToString("N").Substring(0, 8);
				// An event made on the Center's website, not linked with any app.
				int centerEventId = SportidentCenter.Event.CreateEvent(name, new DateTime(2026, 6, 20), new DateTime(2026, 6, 21), "UTC").id;
				_phone.Home();
				Host.Tap("fab_newSessionOrEvent");
				Host.Tap("ll_openEvent");
				Host.DialogAction(PhoneFixture.DialogItem(name));
				PhoneFixture.Until(() => Host.Current is AEventSetup && EventManager.EventRecord.Name == name);

				Assert.Equal(centerEventId, EventManager.EventRecord.EventSettings.CenterEventId);
				Assert.Equal(new DateTime(2026, 6, 20), EventManager.EventRecord.StartDate);
				Assert.Equal(new DateTime(2026, 6, 21), EventManager.EventRecord.EndDate.Date);
				Assert.Equal(AppManager.Settings.AppFingerprint, SportidentCenter.Event.GetEvent(centerEventId).linkedWithApp);
				Assert.DoesNotContain(SportidentCenter.Event.GetEventsNotLinkedWithApp(0, 100, true), e => e.id == centerEventId);
			}
			finally
			{
				_phone.SignOut();
			}
		}

		[Fact]
		public void PublicationSwitchesChangeTheCenterEventAndPublishTheResults()
		{
			CenterServer.Server.GiveSubscription(_phone.Center, 57);
			_phone.SignIn("demo", "demo-57-secret");
			try
			{
				var record = _phone.OpenLinkedCompetition();
				Host.Check("sw_isPublic", true);
				Host.Check("sw_publishResults", true);
				PhoneFixture.Until(() => EventManager.EventRecord.EventSettings.ResultsPublicUrl != null);

				var centerEvent = SportidentCenter.Event.GetEvent(record.EventSettings.CenterEventId);
				Assert.True(centerEvent.isPublic);
				Assert.True(centerEvent.publishResults);
				Assert.Equal(centerEvent.shortUrl, EventManager.EventRecord.EventSettings.ResultsPublicUrl);
				Assert.True(EventManager.EventRecord.EventSettings.HasPublishedResults);
				Assert.Equal(Entities.Event.EventRecord.UploadState.UpToDate, EventManager.EventRecord.ResultsUploadState);
			}
			finally
			{
				_phone.SignOut();
			}
		}
	}
}
