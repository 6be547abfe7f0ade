// Stands in for the phone's launcher and touch screen: starts the app and runs the user's typed commands, one a line.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Host;

static class Program
{
	static void Main()
	{
		for (string line = "launch"; line != null; line = Console.ReadLine())
		{
			var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
			if (words.Length == 0)
				continue;
			string Arg(int i) => words.Length > i ? words[i] : throw new ArgumentException("usage: " + words[0] + " needs more");
			string Rest(int i) => string.Join(' ', words, i, words.Length - i);
			(float, float) Point(string xy) => (float.Parse(xy.Split(',')[0], CultureInfo.InvariantCulture), float.Parse(xy.Split(',')[1], CultureInfo.InvariantCulture));
			try
			{
				switch (words[0])
				{
					case "launch": Phone.Launch(Assembly.Load("LantaTix")); break;
					case "screen": break;
					case "tap": Phone.Tap(Rest(1)); break;
					case "type": Phone.Type(Arg(1), words.Length > 2 ? words[2] : ""); break;
					case "check": Phone.Check(Arg(1)); break;
					case "select": Phone.Select(Arg(1), int.Parse(Arg(2))); break;
					case "seek": Phone.Seek(Arg(1), int.Parse(Arg(2))); break;
					case "menu": Phone.Menu(Rest(1)); break;
					case "back": Phone.Back(); break;
					case "dialog": Phone.Dialog(Arg(1)); break;
					case "nfc": Phone.Nfc(Arg(1)); break;
					case "touch": Phone.Touch(Arg(1), Rest(2).Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Point).ToArray()); break;
					case "barcode": Phone.ShowBarcode(Rest(1)); break;
					case "start": Phone.Start(Arg(1), Rest(2).Split(' ', StringSplitOptions.RemoveEmptyEntries)); break;
					case "ble" when Arg(1) == "add": var device = Arg(2).Split(' ', StringSplitOptions.RemoveEmptyEntries); Phone.AddBleDevice(device[0], device[1], device.Length > 2 ? int.Parse(device[2]) : 0); Console.Write(Phone.BleDeviceLabel(device[1]) is string label ? "LABEL: " + label + "\n" : ""); break;
					case "ble" when Arg(1) == "remove": Phone.RemoveBleDevice(Arg(2)); break;
					case "ble" when Arg(1) == "press" || Arg(1) == "release": var button = Arg(2).Split(' ', StringSplitOptions.RemoveEmptyEntries); Phone.PressBleButton(button[0], button.Length > 1 ? int.Parse(button[1]) : 1, Arg(1) == "press"); break;
					case "wait": Phone.Wait(int.Parse(Arg(1))); break;
					case "quit": return;
					default: Console.WriteLine("ERROR: unknown command " + words[0]); continue;
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("ERROR: " + (e is AggregateException a ? a.InnerException : e).Message);
			}
			Console.Write(Phone.Screen());
		}
	}
}
