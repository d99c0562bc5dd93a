using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Android.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QzDroid.Tests
{
	/// <summary>The app started as the launcher starts it, in one data directory for the test run; disposing it ends the process's activities and services.</summary>
	public sealed class App : IDisposable
	{
		public static readonly string Data = Path.Combine(Path.GetTempPath(), "qzdroid-tests-" + Environment.ProcessId);

		readonly Launcher.Device device = new Launcher.Device(Data);

		/// <summary>The phone's paired Bluetooth box and attached USB box (read once a process), served by DeviceTests.</summary>
		static App()
		{
			Environment.SetEnvironmentVariable("QZDROID_BT_DEVICES", "00:11:22:33:44:66=QZNEO-BT@127.0.0.21:5000");
			Environment.SetEnvironmentVariable("QZDROID_USB_DEVICES", "7936.8210:0=127.0.0.22:5000/QZNEO USB");
		}

		/// <summary>Starts with auto-connect and the location server off unless a setting says otherwise.</summary>
		public App(params (string key, string value)[] settings)
		{
			var all = new Dictionary<string, string> { ["autoConnectQzNeo"] = "false", ["useLocationServer"] = "false" };
			foreach (var (key, value) in settings) all[key] = value;
			device.Start(all);
		}

		public MainActivity Main => MainActivity.Instance;

		/// <summary>A launcher command (tap, type, drawer, menu, ...); returns its output.</summary>
		public string Do(string command) => device.Execute(command);

		public string Dump() => device.Execute("dump");

		/// <summary>Waits until the condition, checked on the main thread, holds.</summary>
		public static bool WaitFor(Func<bool> condition, int timeoutMillis = 15000)
		{
			var end = DateTime.UtcNow.AddMilliseconds(timeoutMillis);
			while (DateTime.UtcNow < end)
			{
				if (AndroidHost.Run(condition)) return true;
				Thread.Sleep(50);
			}
			return false;
		}

		public void Dispose() => device.Stop();
	}
}
