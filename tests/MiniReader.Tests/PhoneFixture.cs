using System;
using System.IO;
using AndroidStub;
using Xunit;

namespace MiniReader.Tests
{
	/// <summary>
	/// The app is static, as on a phone: it starts once per test run, through the start (stubs/Phone), in a fresh
	/// data folder. Every test that drives the app, or that needs the app's own start-up (the card data surrogates),
	/// is in this collection, so they run one after another.
	/// </summary>
	public class PhoneFixture
	{
		public string DataDir { get; }

		/// <summary>The screen the first start showed.</summary>
		public Type FirstActivity { get; }

		/// <summary>The screen after the intro's pages (next, next, done).</summary>
		public Type ActivityAfterIntro { get; }

		public PhoneFixture()
		{
			DataDir = Path.Combine(Path.GetTempPath(), "minireader-tests-" + Guid.NewGuid().ToString("N"));
			Phone.Phone.Start(DataDir, null);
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
	}

	[CollectionDefinition(NAME)]
	public class PhoneCollection : ICollectionFixture<PhoneFixture>
	{
		public const string NAME = "Phone";
	}
}
