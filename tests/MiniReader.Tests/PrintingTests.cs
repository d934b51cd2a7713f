/*
 * Checks what the app sends to the simulated Bluetooth printer. PrinterHost decodes each job into
 * text, showing bitmaps and QR codes as bracketed placeholders, and the whole expected receipt or
 * list is compared. Tests open a training event and plug in the simulated station where a readout
 * is needed. They count PrinterHost.Jobs before printing, then wait for the new jobs with
 * WaitForJobs. Settings a test changes are put back in finally, since the app state is shared by
 * the whole phone collection.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.Widget;
using AndroidStub;
using MiniReader.Activities.Event;
using MiniReader.Application;
using MiniReader.Application.Event;
using MiniReader.Application.Printing;
using Xunit;

namespace MiniReader.Tests
{
	[Collection(PhoneCollection.NAME)]
	public class PrintingTests
	{
		/// <summary>
		/// Every printout here ends in this footer: an 8x8 bitmap and the app's name.
		/// </summary>
		private const string FOOTER = "[bitmap 8x8]\nOrienteering App\n";

		private readonly PhoneFixture _phone;

		public PrintingTests(PhoneFixture phone)
		{
			_phone = phone;
		}

		/// <summary>Waits until the printer has got and finished count jobs after the first ones; these jobs as text.</summary>
		private static string[] WaitForJobs(int before, int count = 1)
		{
			// Waits for the count first, then for the printer to go idle so the last job is
			// complete before decoding. Example: with before 3 and count 2, jobs 4 and 5 are
			// returned.
			Assert.True(StationTests.Until(() => PrinterHost.Jobs.Count >= before + count));
			PrinterHost.WaitIdle();
			return PrinterHost.Jobs.Skip(before).Select(PrinterHost.Decode).ToArray();
		}

		/// <summary>A readout at the Readout tab of an unknown card: the registration form opens, confirmed as read.</summary>
		private static void ReadOut(string card)
		{
			// After confirming, it waits for a dialog and closes it by tapping its background,
			// leaving the Readout tab in front.
			Phone.Phone.Execute(card);
			Host.Menu("menuConfirm");
			Assert.True(StationTests.Until(() => Host.Dialog != null));
			Host.Tap("LinearLayoutBackground");
		}

		[Fact]
		public void ReadoutPrintsTheSplitTimeReceiptAutomaticallyAndFromItsRow()
		{
			_phone.Home();
			AppManager.Settings.AutoPrintSplitTimes = true;
			try
			{
				StationTests.OpenTraining("Receipt");
				StationTests.Attach();
				int jobs = PrinterHost.Jobs.Count;
				ReadOut("card 8123456 name Anna Berg start 10:00:00 31@10:05:00 32@10:09:30 finish 10:20:00");
				string receipt = WaitForJobs(jobs).Single();
				// Traced from the card: 31 at 10:05:00 is 5:00 after the start; 32 at 10:09:30 is
				// 4:30 later and 9:30 in all. The finish at 10:20:00 is 10:30 after 32, which
				// gives the 20:00 result.
				string expected = "\n" + EventManager.EventRecord.Name + "\n[bitmap 384x2]\n\nAnna Berg\nCard 8123456\n\nResult: 20:00\n\n"
					+ "Start\t             10:00:00\n"
					+ "  1   31        5:00      5:00\n"
					+ "  2   32        4:30      9:30\n"
					+ "Finish\t      10:30     20:00\n\n" + FOOTER + "\n\n\n";
				Assert.Equal(expected, receipt);

				// Printing from the competitor's row must give exactly the same text as the
				// automatic job.
				Host.Row("ListViewCompetitor", 0);
				Host.Tap("button_print");
				Assert.Equal(expected, WaitForJobs(jobs + 1).Single());
			}
			finally
			{
				AppManager.Settings.AutoPrintSplitTimes = false;
				StationTests.Detach();
			}
		}

		[Fact]
		public void ResultsPrintOneListForTheRowAndOneForEachClassFromTheMenu()
		{
			_phone.Home();
			try
			{
				StationTests.OpenTraining("Lists");
				StationTests.Attach();
				ReadOut("card 8123456 name Anna Berg start 10:00:00 31@10:05:00 32@10:09:30 finish 10:20:00");
				// The second card punches 41 instead of 31 and 32, so the training puts that
				// runner in a second class. The time is 10:25:30 minus 10:02:00, which is 23:30.
				ReadOut("card 8123457 name Ben Carl start 10:02:00 41@10:08:00 finish 10:25:30");
				Host.Tab(2);
				int jobs = PrinterHost.Jobs.Count;
				Host.Row("lv_results", 0);
				Host.Tap("print_button");
				string header = "\n" + EventManager.EventRecord.Name + "\n[bitmap 384x2]\n";
				Assert.Equal(header + "\nClass1\n2 controls\n\n 1.\tAnna Berg\t     20:00\n\n1 of 1 competitor finished\n\n" + FOOTER + "\n\n",
					WaitForJobs(jobs).Single());

				Host.Tap("fab_menu");
				Host.Tap("fab_printAll");
				string[] lists = WaitForJobs(jobs + 1, 2);
				Assert.Equal(new[] { "Class1", "Class2" }, lists.Select(l => l.Split('\n')[4]).OrderBy(c => c));
				Assert.Contains(lists, l => l.Contains("\n 1.\tBen Carl\t     23:30\n"));
			}
			finally
			{
				StationTests.Detach();
			}
		}

		[Fact]
		public void SettingsChooseThePrinterAndItsCodePageAndPrintTheTestPage()
		{
			_phone.Home();
			Host.Menu("action_settings");
			try
			{
				Host.Tap("as_sp_printer");
				// Index 1 picks PrinterHost's printer; the saved label is polled for with Until
				// rather than read at once.
				Host.Select("as_sp_printer", 1);
				Assert.True(StationTests.Until(() => AppManager.Settings.PrinterLabel == PrinterHost.Name));
				Assert.Equal(PrinterHost.Address, AppManager.Settings.PrinterAddress);
				Host.Select("as_sp_printerEncoding", 3);
				Assert.Equal(PrintJob.Codepage.Latin2_1250, AppManager.Settings.PrinterCodepage);
				int jobs = PrinterHost.Jobs.Count;
				Host.Tap("as_btn_testPrinter");
				Assert.Equal("Test successful.\n\n" + FOOTER + "\n\n", WaitForJobs(jobs).Single());
				// ESC t 72 selects the printer's table for CP-1250.
				Assert.Contains("\u001bt\u0048", System.Text.Encoding.Latin1.GetString(PrinterHost.LastJob));
			}
			finally
			{
				// The encoding goes back to the entry at index 1 before leaving settings.
				Host.Select("as_sp_printerEncoding", 1);
				Host.Back();
			}
		}

		[Fact]
		public void QrCodePagePrintsTheLink()
		{
			_phone.Home();
			StationTests.OpenTraining("QR");
			const string url = "https://center.example/r/qr";
			Host.Run(() => AQrCode.OpenActivity(Host.Current, url));
			int jobs = PrinterHost.Jobs.Count;
			Host.Tap("bt_print");
			// On the QR page the header has no separator bitmap: event name, an empty line, the QR
			// code, then the link as text.
			Assert.Equal("\n" + EventManager.EventRecord.Name + "\n\n[qr " + url + "]\n" + url + "\n\n\n\n" + FOOTER + "\n\n", WaitForJobs(jobs).Single());
		}

		[Fact]
		public void PrintEndsInTheAppsMessageWithoutPrinterOrPrinterNotReadyOrNotIdentified()
		{
			_phone.Home();
			StationTests.OpenTraining("No printer");
			Host.Run(() => AQrCode.OpenActivity(Host.Current, "https://center.example/r/none"));
			string address = AppManager.Settings.PrinterAddress;
			int jobs = PrinterHost.Jobs.Count;
			void PrintAndExpect(string message)
			{
				Recorded.Toasts.Clear();
				Host.Tap("bt_print");
				Assert.True(StationTests.Until(() => Recorded.Toasts.Contains(message)));
			}
			try
			{
				// A null address stops the print before any job is sent.
				AppManager.Settings.PrinterAddress = null;
				PrintAndExpect("No printer selected in the settings.");
				AppManager.Settings.PrinterAddress = address;

				// Without a status answer the job is still written, as the count shows, but the
				// app reports an unknown error.
				PrinterHost.AnswersStatus = false;
				PrintAndExpect("Printing failed. Unknown error.");
				Assert.Equal(jobs + 1, PrinterHost.Jobs.Count);
				PrinterHost.AnswersStatus = true;

				// A printer object asks for the printer's identity once; a new one asks again.
				AppManager.Printer = null;
				// The fresh printer object gets no identity answer, so nothing more is written and
				// the count stays at the one job from above.
				PrinterHost.AnswersIdentity = false;
				PrintAndExpect("Printing failed. Unknown error.");
				Assert.Equal(jobs + 1, PrinterHost.Jobs.Count);
			}
			finally
			{
				AppManager.Settings.PrinterAddress = address;
				PrinterHost.AnswersStatus = true;
				PrinterHost.AnswersIdentity = true;
				AppManager.Printer = null;
			}
		}

		[Fact]
		public async Task JobIsEncodedInTheChosenCodePageWithEachLineAfterItsLineFeed()
		{
			_phone.Home();
			BluetoothPrinter printer = BluetoothPrinter.GetDefaultBluetoothPrinter();
			// The code page is static state of PrintJob, so finally sets it back from the app's
			// settings.
			PrintJob.SetCodepage(PrintJob.Codepage.Cyrillic_1251, null);
			try
			{
				var job = new PrintJob();
				job.AddTextLine("Ёлка");
				job.AddTextLine("1.");
				job.AddHorizontalTab();
				// Clipped to 6 characters, "12:34:56" becomes "12:34:"; padded on the left to 3,
				// "5" becomes two spaces and 5.
				job.AddClippedPaddedLeftText("12:34:56", 6);
				job.AddClippedPaddedLeftText("5", 3);
				job.AddHorizontalLine();

				// The job's segments from GetData are written straight over the printer
				// connection, outside the app's print path.
				await printer.Connect();
				foreach (byte[] segment in job.GetData())
				{
					await printer.Write(segment);
				}
				printer.Disconnect();
			}
			finally
			{
				PrintJob.SetCodepage(AppManager.Settings.PrinterCodepage, AppManager.Settings.DisplayLanguageCode);
			}
			// ESC t 73 selects the printer's table for CP-1251; the text is in that code page.
			string bytes = System.Text.Encoding.Latin1.GetString(PrinterHost.LastJob);
			Assert.Contains("\u001bt\u0049", bytes);
			Assert.Contains("\n\u00a8\u00eb\u00ea\u00e0\n1.\t12:34:  5\n", bytes);
			Assert.Equal("\nЁлка\n1.\t12:34:  5\n[bitmap 384x2]\n", PrinterHost.Printed());
		}
	}
}
