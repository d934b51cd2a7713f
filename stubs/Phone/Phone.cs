// The start: plays the phone for the app. It starts the app through the Android stand-in's host, then takes one
// command a line and does what a person, the plugged-in station or the printer would do.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AndroidStub;
using SPORTident;
using SPORTident.supportclasses;
using SPORTident.Simulation;

namespace Phone
{
    public static class Phone
    {
        /// <summary>
        /// Starts the app with its data folder and the preferences seeded before it starts.
        /// </summary>
        public static void Start(string dataDir, IDictionary<string, string> preferences)
        {
            Host.Start(typeof(MiniReader.MiniReaderApp).Assembly, dataDir, preferences, MiniReader.Application.Settings.SETTINGS_FILE_NAME);
        }

        /// <summary>
        /// Runs one command line; returns the text to print, or null for "quit".
        /// </summary>
        public static string Execute(string line)
        {
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return string.Empty;
            }
            string id = words.Length > 1 ? words[1] : null;
            switch (words[0])
            {
                case "show":
                    WebHost.WaitIdle();
                    break;
                case "tap":
                    if (words.Length > 2)
                    {
                        Host.Tap(id, int.Parse(words[2]));
                    }
                    else
                    {
                        Host.Tap(id);
                    }
                    break;
                case "long":
                    Host.LongPress(id);
                    break;
                case "type":
                    Host.Type(id, line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(2) ?? string.Empty);
                    break;
                case "check":
                    Host.Check(id, words[2] == "on");
                    break;
                case "select":
                    Host.Select(id, int.Parse(words[2]));
                    break;
                case "row":
                    Host.Row(id, int.Parse(words[2]));
                    break;
                case "longrow":
                    Host.LongRow(id, int.Parse(words[2]));
                    break;
                case "child":
                    Host.Child(id, int.Parse(words[2]), int.Parse(words[3]));
                    break;
                case "menu":
                    Host.Menu(id);
                    break;
                case "up":
                    Host.Up();
                    break;
                case "back":
                    Host.Back();
                    break;
                case "tab":
                    Host.Tab(int.Parse(id));
                    break;
                case "dialog":
                    Host.DialogAction(id);
                    break;
                case "date":
                    Host.PickDate(DateTime.ParseExact(id, "yyyy-MM-dd", CultureInfo.InvariantCulture));
                    break;
                case "attach":
                    UsbHost.Attach(SimulatedStation.Instance.Config.SerialNumber);
                    Host.Wait(500);
                    break;
                case "detach":
                    UsbHost.Detach();
                    Host.Wait(500);
                    break;
                case "card":
                    InsertCard(words.Skip(1).ToArray());
                    break;
                case "punch":
                    string[] punch = words[2].Split('@');
                    SimulatedStation.Instance.SendPunch(id, uint.Parse(punch[0]), ParseTime(punch[1]));
                    SimulatedStation.Instance.WaitIdle();
                    Host.Wait(500);
                    break;
                case "printed":
                    PrinterHost.WaitIdle();
                    return PrinterHost.Printed();
                case "wait":
                    Host.Wait(int.Parse(id));
                    break;
                case "quit":
                    return null;
                default:
                    throw new HostException("Unknown command: " + words[0]);
            }
            return Host.Screen();
        }

        /// <summary>
        /// card SIID [name FIRST LAST] [clear T] [check T] [start T] [CODE@T]... [finish T]
        /// </summary>
        private static void InsertCard(string[] words)
        {
            CardPersonalData personalData = null;
            TimeSpan? clear = null, check = null, start = null, finish = null;
            var controls = new List<(uint Code, TimeSpan Time)>();
            for (int i = 1; i < words.Length; i++)
            {
                switch (words[i])
                {
                    case "name":
                        personalData = new CardPersonalData { FirstName = words[++i], LastName = words[++i] };
                        break;
                    case "clear":
                        clear = ParseTime(words[++i]);
                        break;
                    case "check":
                        check = ParseTime(words[++i]);
                        break;
                    case "start":
                        start = ParseTime(words[++i]);
                        break;
                    case "finish":
                        finish = ParseTime(words[++i]);
                        break;
                    default:
                        string[] control = words[i].Split('@');
                        controls.Add((uint.Parse(control[0]), ParseTime(control[1])));
                        break;
                }
            }
            SimulatedStation.Instance.InsertCard(words[0], personalData, clear, check, start, controls, finish);
            SimulatedStation.Instance.WaitIdle();
            Host.Wait(500);
        }

        private static TimeSpan ParseTime(string text)
        {
            return TimeSpan.ParseExact(text, @"hh\:mm\:ss", CultureInfo.InvariantCulture);
        }

        public static int Main(string[] args)
        {
            string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".minireader-phone");
            var preferences = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data")
                {
                    dataDir = args[++i];
                }
                else if (args[i] == "--pref")
                {
                    string[] pair = args[++i].Split('=', 2);
                    preferences[pair[0]] = pair[1];
                }
                else if (args[i] == "--station-mode")
                {
                    SimulatedStation.Instance.Config.OperatingMode = Enum.Parse<OperatingMode>(args[++i], true);
                }
            }
            Start(dataDir, preferences);
            Console.WriteLine(Host.Screen());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                try
                {
                    string output = Execute(line);
                    if (output == null)
                    {
                        break;
                    }
                    Console.WriteLine(output);
                }
                catch (HostException ex)
                {
                    Console.WriteLine("! " + ex.Message);
                }
                catch (AppCrashException ex)
                {
                    Console.WriteLine("! the app crashed: " + ex.InnerException);
                }
            }
            Environment.Exit(0);
            return 0;
        }
    }
}
