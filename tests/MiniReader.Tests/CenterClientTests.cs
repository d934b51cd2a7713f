/*
 * Drives the app's Center account screen through Host and checks sign-in, token renewal and
 * sign-out against the Center server shared through PhoneFixture. The first test gives user 57 a
 * subscription before signing in and takes it back in finally, so the rest of the collection sees
 * the server unchanged. The second test overwrites the static access token by reflection and then
 * renames a linked event, so the app's next Center call must renew the token from the refresh
 * token kept in settings.
 */
using System.Linq;
using Android.Widget;
using AndroidStub;
using MiniReader.Activities;
using MiniReader.Application;
using MiniReader.Application.Event;
using Xunit;

namespace MiniReader.Tests
{
	/// <summary>
	/// The app's Center client against the Center replacement: sign-in, the session's renewal and refused calls.
	/// </summary>
	[Collection(PhoneCollection.NAME)]
	public class CenterClientTests
	{
		private readonly PhoneFixture _phone;

		public CenterClientTests(PhoneFixture phone)
		{
			_phone = phone;
		}

		/// <summary>
		/// Reads the text through MainThread.Invoke, as every view read in these tests does; the
		/// cast throws if the id names a widget that is not a TextView.
		/// </summary>
		private static string Text(string idName) => MainThread.Invoke(() => ((TextView)Host.Find(idName)).Text);

		[Fact]
		public void SignInRefusesAWrongPasswordShowsTheAccountRenewsSilentlyAndSignsOut()
		{
			_phone.Home();
			CenterServer.Server.GiveSubscription(_phone.Center, 57);
			try
			{
				Host.Menu("action_user_account");
				// Counting the toasts first lets the wait below react only to the toast that the
				// wrong password produces.
				int toasts = Recorded.Toasts.Count;
				Host.Type("wait_et_sportidentCenterlUsername", "demo");
				Host.Type("wait_et_sportidentCenterlPassword", "wrong");
				Host.Tap("aua_btnSportidentCenterLogin");
				PhoneFixture.Until(() => Recorded.Toasts.Count > toasts);
				Assert.Equal("Sign-in failed.", Recorded.Toasts.Last());
				Assert.False(SportidentCenter.CurrentUser.SignedIn);

				Host.Type("wait_et_sportidentCenterlPassword", "demo-57-secret");
				Host.Tap("aua_btnSportidentCenterLogin");
				PhoneFixture.Until(() => Text("aua_btnSportidentCenterLogin") == "Sign out");
				Assert.Equal("Dora Demo", Text("aua_tvFullName"));
				Assert.Equal("OK Demo", Text("aua_tvOrganisationName"));
				Assert.Equal("Test subscription", Text("aua_tv_userInformation5"));
				Assert.NotEmpty(AppManager.Settings.SportidentCenterOAuthRefreshToken);

				// The session ends with the app; the next start signs in with the stored refresh token.
				Host.Back();
				// Logout drops the in-memory session but keeps the refresh token checked above,
				// which is what lets reopening the account screen sign user 57 in again.
				SportidentCenter.Logout();
				Host.Menu("action_user_account");
				PhoneFixture.Until(() => Text("aua_btnSportidentCenterLogin") == "Sign out");
				Assert.Equal(57, SportidentCenter.CurrentUser.UserId);

				// The same button now signs out: the stored refresh token is emptied and the
				// password field is shown again.
				Host.Tap("aua_btnSportidentCenterLogin");
				Assert.False(SportidentCenter.CurrentUser.SignedIn);
				Assert.Empty(AppManager.Settings.SportidentCenterOAuthRefreshToken);
				Assert.True(MainThread.Invoke(() => Host.Find("wait_et_sportidentCenterlPassword").IsShown));
				Host.Back();
			}
			finally
			{
				CenterServer.Server.TakeSubscription(_phone.Center, 57);
			}
		}

		private static void Rename(string name)
		{
			Host.Tap("et_eventName");
			Host.Type("_etDialogInput", name);
			Host.DialogAction("positive");
		}

		/// <summary>
		/// Writes the static AccessToken property through reflection, so the next Center call sends
		/// a token the server refuses.
		/// </summary>
		private static void ExpireAccessToken() =>
			typeof(SportidentCenter).GetProperty(nameof(SportidentCenter.AccessToken)).SetValue(null, "expired");

		[Fact]
		public void AnExpiredTokenIsRenewedOnceAndAFailedRenewalRollsTheLinkedEventBack()
		{
			_phone.SignIn("runner", "runner-58-secret");
			try
			{
				int centerEventId = _phone.OpenLinkedCompetition().EventSettings.CenterEventId;
				ExpireAccessToken();
				Rename("Renewed");
				// The rename's call has renewed the token and then changed both the Center event
				// and the local record.
				Assert.NotEqual("expired", SportidentCenter.AccessToken);
				Assert.Equal("Renewed", SportidentCenter.Event.GetEvent(centerEventId).name);
				Assert.Equal("Renewed", EventDatabase.GetEventRecords().Single(r => r.Id == EventManager.EventId).Name);

				ExpireAccessToken();
				// With the refresh token unusable too, renewal fails; the rename must then be
				// undone on screen and in the loaded record, with a single failure toast.
				AppManager.Settings.SportidentCenterOAuthRefreshToken = "revoked";
				int toasts = Recorded.Toasts.Count;
				Rename("Refused");
				Assert.Equal("Renewed", Text("et_eventName"));
				Assert.Equal("Renewed", EventManager.EventRecord.Name);
				Assert.Equal("Communication with SPORTident Center failed.", Recorded.Toasts.Skip(toasts).Single());
			}
			finally
			{
				_phone.SignOut();
			}
		}
	}
}
