/*
 * Tests the USB station link against SimulatedStation and the app's BackgroundService, and
 * provides Until, Attach, Detach and OpenTraining, which other test classes call. Attach plugs the
 * simulated station into UsbHost and waits until the service runs with a connected setup. Detach
 * unplugs it, waits for the service to let go of it and resets the station. Tests that change the
 * station's configuration or subscribe to service events undo that in finally, because the station
 * and service are shared across the phone collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Hardware.Usb;
using Android.Widget;
using AndroidStub;
using MiniReader.Activities;
using MiniReader.Services;
using MiniReader.Services.Background;
using SPORTident;
using SPORTident.Communication;
using SPORTident.Simulation;
using SPORTident.supportclasses;
using Xunit;
using Mode = MiniReader.Services.Background.CommunicationExtension.CommunicationMode;

namespace MiniReader.Tests
{
	[Collection(PhoneCollection.NAME)]
	public class StationTests
	{
		private readonly PhoneFixture _phone;

		public StationTests(PhoneFixture phone)
		{
			_phone = phone;
		}

		/// <summary>Waits until the condition holds, letting the app and the station work; false after five seconds.</summary>
		internal static bool Until(Func<bool> condition)
		{
			// At most 250 rounds of a 20 ms wait, about five seconds, each round first letting the
			// station finish its work. The condition is checked once more at the end, so a change
			// during the last wait still counts.
			for (int i = 0; i < 250 && !condition(); i++)
			{
				SimulatedStation.Instance.WaitIdle();
				Host.Wait(20);
			}
			return condition();
		}

		/// <summary>
		/// Single throws unless exactly one service runs, so callers wait for the service before
		/// reading this.
		/// </summary>
		internal static BackgroundService Service => ServiceManager.Running.OfType<BackgroundService>().Single();

		/// <summary>Plugs the station in and waits until the app has read its configuration.</summary>
		internal static void Attach()
		{
			UsbHost.Attach(SimulatedStation.Instance.Config.SerialNumber);
			// The check that the service exists comes first in the && chain, so Service is read
			// only once it runs.
			Assert.True(Until(() => ServiceManager.Running.OfType<BackgroundService>().Any()
				&& Service.CommunicationExtension.GetSetupState() == CommunicationExtension.DeviceSetupState.Connected));
		}

		internal static void Detach()
		{
			UsbHost.Detach();
			// Done once the service has stopped or holds no device; a timeout here is not
			// asserted.
			Until(() => !ServiceManager.Running.OfType<BackgroundService>().Any() || Service.CommunicationExtension.GetDevices().Length == 0);
			SimulatedStation.Instance.Reset();
		}

		/// <summary>Home FAB -> Training -> start: the new event opens on its Readout tab.</summary>
		internal static void OpenTraining(string name)
		{
			Host.Tap("fab_newSessionOrEvent");
			Host.Tap("ll_newTraining");
			// Six hex characters from a new Guid make each training's title different.
			Host.Type("et_title", name + " " + Guid.NewGuid().ToString("N").Substring(0, 6));
			Host.Tap("btn_startTraining");
			Assert.IsType<AEventDisplay>(Host.Current);
		}

		private static string Text(string idName) => ((TextView)Host.Find(idName)).Text;

		[Fact]
		public void AttachRunsTheServiceInTheForegroundAndShowsTheStationDetachDisconnects()
		{
			_phone.Home();
			try
			{
				Attach();
				Assert.True(Service.IsForeground);
				// While connected the service runs in the foreground with its notification, and
				// the status button and About show the simulated station's data.
				Assert.Equal("Orienteering: Connected", Notifications.Shown.Single(n => n.Id == BackgroundService.NOTIFICATION_ID).Notification.ToString());
				Assert.True(Until(() => Text("btn_connectionStatus") == "Station connected: SI card readout"));
				Host.Menu("action_about");
				Assert.Equal("Product: Simulated station\nSerial number: 500001\nMode: Readout\nCode number: 10\nFirmware: 1.0", Text("tv_deviceInfo"));
				Host.Back();
			}
			finally
			{
				Detach();
			}
			// After Detach the status shows no station, the notification is gone and the service
			// is no longer in the foreground.
			Assert.Equal("No station connected", Text("btn_connectionStatus"));
			Assert.DoesNotContain(Notifications.Shown, n => n.Id == BackgroundService.NOTIFICATION_ID);
			Assert.False(Service.IsForeground);
		}

		[Fact]
		public void StationInAnotherModeIsWrittenToReadoutFromTheReadoutTab()
		{
			_phone.Home();
			// The station starts in control mode with auto-send and the legacy protocol, a setup
			// the readout tab does not accept.
			SimulatedStation.Instance.Config.OperatingMode = OperatingMode.Control;
			SimulatedStation.Instance.Config.AutoSendMode = true;
			SimulatedStation.Instance.Config.LegacyProtocolMode = true;
			try
			{
				OpenTraining("Reconfigure");
				Attach();
				Assert.True(Until(() => Host.Dialog != null));
				Assert.Equal("The station is not in readout mode.", Text("TextViewReadoutStatus"));
				// Two positive answers go to the dialogs that follow. After them the status
				// reaches Ready and the station is rewritten to readout without auto-send or
				// legacy protocol.
				Host.DialogAction("positive");
				Host.DialogAction("positive");
				Assert.True(Until(() => Text("TextViewReadoutStatus") == "Ready"));
				SportidentDevice station = SimulatedStation.Instance.Config;
				Assert.Equal((OperatingMode.Readout, false, false), (station.OperatingMode, station.AutoSendMode, station.LegacyProtocolMode));
				Assert.Contains("Station mode changed.", Recorded.Toasts);
				Assert.Equal(Mode.ReadCards, Service.CommunicationExtension.CommMode);
			}
			finally
			{
				Detach();
			}
		}

		[Fact]
		public void WrapperAcceptsReadoutAutoSendAndSrrSetupsOnly()
		{
			_phone.Home();
			// Each row gives a product family and setup, then the expected answers of the three
			// checks; HasValidConfiguration is expected true when any of them is. In these rows
			// readout counts only without auto-send and legacy protocol, a control station counts
			// only in finish mode with auto-send, and the SRR dongle in readout mode.
			var cases = new (ProductFamily Family, OperatingMode Mode, bool AutoSend, bool Legacy, bool Readout, bool AutoSendValid, bool Srr)[]
			{
				(ProductFamily.ControlStation, OperatingMode.Readout, false, false, true, false, false),
				(ProductFamily.ControlStationNewBatt, OperatingMode.Readout, false, false, true, false, false),
				(ProductFamily.ControlStation, OperatingMode.Readout, false, true, false, false, false),
				(ProductFamily.ControlStation, OperatingMode.Readout, true, false, false, false, false),
				(ProductFamily.ControlStation, OperatingMode.Finish, true, false, false, true, false),
				(ProductFamily.ControlStation, OperatingMode.Finish, false, false, false, false, false),
				(ProductFamily.SrrDongle, OperatingMode.Readout, false, false, false, false, true),
				(ProductFamily.SIM, OperatingMode.Readout, false, false, false, false, false),
			};
			var wrapper = (CommunicationWrapper)null;
			try
			{
				Attach();
				var usbManager = (UsbManager)Host.Application.GetSystemService(Context.UsbService);
				// A second wrapper on the same USB device, apart from the service's own; read
				// counts its StationConfigRead events.
				wrapper = new CommunicationWrapper(usbManager, usbManager.DeviceList.Values.Single());
				int read = 0;
				wrapper.StationConfigRead += (s, e) => read++;
				wrapper.ConnectDevice();
				foreach (var c in cases)
				{
					SportidentDevice config = SimulatedStation.Instance.Config;
					config.Product = new Product(c.Family, "Simulated station");
					(config.OperatingMode, config.AutoSendMode, config.LegacyProtocolMode) = (c.Mode, c.AutoSend, c.Legacy);
					// The count before each request lets Until wait for this row's configuration,
					// not an earlier one.
					int before = read;
					wrapper.GetSystemData();
					Assert.True(Until(() => read > before));
					Assert.Equal((c.Readout, c.AutoSendValid, c.Srr, c.Readout || c.AutoSendValid || c.Srr),
						(wrapper.IsReadoutStationWithValidConfiguration(), wrapper.IsControlStationInAutoSendMode(),
						wrapper.IsSrrDongleWithValidConfiguration(), wrapper.HasValidConfiguration()));
					// Only system data is read and no mode is set, so the wrapper stays inactive
					// in every row.
					Assert.Equal(CommunicationWrapper.StationMode.Inactive, wrapper.CurrentStationMode);
				}
			}
			finally
			{
				wrapper?.DisconnectDevice();
				Detach();
			}
		}

		[Fact]
		public void CardReachesTheAppAsEachReadModeAsks()
		{
			_phone.Home();
			var detected = new List<SportidentCard>();
			var cardsIn = new List<SportidentCard>();
			var read = new List<SportidentCard>();
			var cardsOut = new List<SportidentCard>();
			// Each list collects the cards of one event, so each mode's effect can be counted.
			EventHandler<SiCardEventArgs> onDetected = (s, e) => detected.Add(e.Card), onIn = (s, e) => cardsIn.Add(e.Card), onOut = (s, e) => cardsOut.Add(e.Card);
			EventHandler<SportidentCard> onRead = (s, card) => read.Add(card);
			CommunicationExtension extension = null;
			void Insert()
			{
				// The same card each time: card 8123456 with personal data, start 10:00, control
				// 31 at 10:05 and finish 10:20.
				SimulatedStation.Instance.InsertCard("8123456", new CardPersonalData { FirstName = "Anna", LastName = "Berg" },
					start: TimeSpan.FromHours(10), controls: new[] { (31u, new TimeSpan(10, 5, 0)) }, finish: new TimeSpan(10, 20, 0));
				SimulatedStation.Instance.WaitIdle();
				Host.Idle();
			}
			try
			{
				Attach();
				extension = Service.CommunicationExtension;
				extension.SiCardIn_DetectMode += onDetected;
				extension.SiCardIn += onIn;
				extension.SiCardReadCompleteGetCard += onRead;
				extension.SiCardOut += onOut;

				Host.Run(() => Assert.True(extension.SetModeDetectOnly()));
				Assert.Equal(CommunicationWrapper.StationMode.DetectCards, extension.GetDevices().Single().StationMode);
				// Detect-only raises just the detect event, with the card number.
				Insert();
				Assert.Equal("8123456", detected.Single().Siid);
				Assert.Empty(cardsIn.Concat(read).Concat(cardsOut));

				Host.Run(() => Assert.True(extension.SetModePersonalDataOnly()));
				// Personal-data-only delivers the card without punches and raises the card-in and
				// card-out events once each.
				Insert();
				Assert.Equal("Anna", read.Single().PersonalData.FirstName);
				Assert.Empty(read.Single().ControlPunchList);
				Assert.Equal((1, 1, 1), (detected.Count, cardsIn.Count, cardsOut.Count));

				Host.Run(() => Assert.True(extension.SetModeReadout()));
				Assert.Equal(Mode.ReadCards, extension.CommMode);
				// Full readout delivers the punch and the finish dated today at 10:20.
				Insert();
				Assert.Equal(2, read.Count);
				Assert.Equal(31u, read[1].ControlPunchList.Single().CodeNumber);
				Assert.Equal(DateTime.Today.AddHours(10).AddMinutes(20), read[1].FinishPunch.PunchDateTime);

				Host.Run(() => extension.SetModeNone());
				Insert();
				// With mode None nothing more arrives, and the counts stay as they were after the
				// readout.
				Assert.Equal((1, 2, 2, 2), (detected.Count, cardsIn.Count, read.Count, cardsOut.Count));
			}
			finally
			{
				if (extension != null)
				{
					// Handlers are removed because the extension belongs to the shared service,
					// which goes on after the test.
					extension.SiCardIn_DetectMode -= onDetected;
					extension.SiCardIn -= onIn;
					extension.SiCardReadCompleteGetCard -= onRead;
					extension.SiCardOut -= onOut;
				}
				Detach();
			}
		}

		[Fact]
		public void ReadoutTabReadsCardsAndRegistrationTabReadsPersonalData()
		{
			_phone.Home();
			try
			{
				OpenTraining("Modes");
				Attach();
				CommunicationExtension extension = Service.CommunicationExtension;
				// Each tab sets its own mode: the Readout tab (1) reads cards, the Registration
				// tab (0) personal data only, and tab 2 none.
				Assert.True(Until(() => extension.CommMode == Mode.ReadCards));
				Assert.Equal(CommunicationWrapper.StationMode.ReadCards, extension.GetDevices().Single().StationMode);
				Host.Tab(0);
				Assert.True(Until(() => extension.CommMode == Mode.ReadPersonalDataOnly));
				Assert.Equal(CommunicationWrapper.StationMode.ReadPersonalData, extension.GetDevices().Single().StationMode);
				Host.Tab(2);
				Assert.True(Until(() => extension.CommMode == Mode.None));
				Host.Tab(1);
				Assert.True(Until(() => extension.CommMode == Mode.ReadCards));
			}
			finally
			{
				Detach();
			}
		}
	}
}
