// Stand-in of the Android system's part: starts the app's launcher activity as Android does, runs the
// main looper and takes touch-like commands on standard input (see README and Device.Help).
using System;
using System.IO;

namespace Launcher
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			var prefs = new System.Collections.Generic.Dictionary<string, string>();
			string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".qzdroid");
			for (int i = 0; i < args.Length; i++)
			{
				switch (args[i])
				{
					case "--data":
						data = args[++i];
						break;
					case "--pref":
						var kv = args[++i].Split('=', 2);
						prefs[kv[0]] = kv[1];
						break;
					case "--locale":
						Java.Util.Locale.Default = new Java.Util.Locale(args[++i]);
						break;
					default:
						Console.Error.WriteLine("usage: Launcher [--data DIR] [--locale LANG] [--pref KEY=VALUE]...  (commands on standard input; 'help' lists them)");
						return 2;
				}
			}
			var device = new Device(data);
			device.Start(prefs);
			Console.WriteLine("started " + device.Activity?.GetType().Name + " (data " + Path.GetFullPath(data) + ")");
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				line = line.Trim();
				if (line.Length == 0 || line.StartsWith("#")) continue;
				if (line == "quit" || line == "exit") break;
				Console.WriteLine("> " + line);
				try
				{
					string output = device.Execute(line);
					if (!string.IsNullOrEmpty(output)) Console.WriteLine(output);
				}
				catch (Exception e)
				{
					Console.WriteLine("error: " + (e.InnerException ?? e).Message);
				}
			}
			device.Stop();
			return 0;
		}
	}
}
