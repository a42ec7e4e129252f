// Starts the game on the "Loader" scene and reads typed commands, printing the screen after each:
//   screen | click X Y | click NAME | type TEXT | wait SECONDS | pause | resume | gps LON#LAT | quit
using System;
using System.Globalization;
using UnityEngine;

namespace Sydano.Player
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			Host host = new Host();
			host.Start();
			Console.Write(host.Screen());
			string line;
			// The loop stops when the host reports it is no longer running or when standard input
			// ends; either way the code after it quits and prints the last screen.
			while (host.Running && (line = Console.ReadLine()) != null)
			{
				line = line.Trim();
				int space = line.IndexOf(' ');
				// Splits at the first space: "click Ok Button" gives command "click" and rest "Ok
				// Button".
				string command = space < 0 ? line : line.Substring(0, space);
				string rest = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
				string[] xy = rest.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				float x, y;
				double seconds;
				switch (command)
				{
					case "":
						continue;
					case "screen":
						Console.Write(host.Screen());
						break;
					case "click":
						// Two numbers, parsed with the invariant culture so "12.5" works on any
						// locale, mean a point. Any other text means a name, so "click 10" clicks
						// something named "10".
						if (xy.Length == 2 && float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) && float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y))
						{
							Console.Write(host.Click(x, y));
						}
						else if (rest.Length > 0)
						{
							Console.Write(host.Click(rest));
						}
						else
						{
							Console.WriteLine("usage: click X Y | click NAME");
						}
						break;
					case "type":
						Console.Write(host.Type(rest));
						break;
					case "wait":
						// Invariant culture again: "0.5" is accepted, and "0,5" falls through to
						// the usage line.
						if (double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
						{
							Console.Write(host.Wait(seconds));
						}
						else
						{
							Console.WriteLine("usage: wait SECONDS");
						}
						break;
					case "pause":
					case "resume":
						Console.Write(host.Pause(command == "pause"));
						break;
					case "gps":
						// Only accepted while an object named Map exists, since GameObject.Find
						// gives null otherwise; rest is passed whole, as in "116.4#39.9".
						if (GameObject.Find("Map") != null && rest.Contains("#"))
						{
							Console.Write(host.Gps(rest));
						}
						else
						{
							Console.WriteLine("usage, on the map: gps LON#LAT");
						}
						break;
					case "quit":
						host.Quit();
						Console.WriteLine("quit");
						// The scripts' network threads are not background threads.
						Environment.Exit(0);
						break;
					default:
						Console.WriteLine("commands: screen | click X Y | click NAME | type TEXT | wait SECONDS | pause | resume | gps LON#LAT | quit");
						break;
				}
			}
			host.Quit();
			Console.Write(host.Screen());
			// Ends the process here too, for the same reason as quit.
			Environment.Exit(0);
			return 0;
		}
	}
}
