/*
 * Checks the first launch: the intro, then session select, the About screen's version text, and
 * that Settings returns to session select.
 */
using MiniReader.Activities;
using AndroidStub;
using Xunit;

namespace MiniReader.Tests
{
	[Collection(PhoneCollection.NAME)]
	public class StartTests
	{
		private readonly PhoneFixture _phone;

		public StartTests(PhoneFixture phone)
		{
			_phone = phone;
		}

		[Fact]
		public void FirstStartShowsIntroThenHomeAboutAndSettings()
		{
			Assert.Equal(typeof(AAppIntro), _phone.FirstActivity);
			Assert.Equal(typeof(ASessionSelect), _phone.ActivityAfterIntro);
			_phone.Home();

			Host.Menu("action_about");
			Assert.IsType<AAbout>(Host.Current);
			Assert.Equal("1.0 (R1)", ((Android.Widget.TextView)Host.Find("tv_appVersion")).Text);
			Host.Back();

			Host.Menu("action_settings");
			Assert.IsType<ASettings>(Host.Current);
			Host.Back();
			Assert.IsType<ASessionSelect>(Host.Current);
		}
	}
}
