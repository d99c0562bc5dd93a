using System;
using System.Text;
using System.Text.RegularExpressions;
using Android.Content;
using Android.Host;
using Android.Locations;
using QzNeo;
using Xunit;

namespace QzDroid.Tests
{
	public class TcpTests
	{
		/// <summary>A box streaming one GGA sentence over and over on port 5000.</summary>
		internal static QzNeoBox Box(string address, int httpPort = 0, string mac = "00:11:22:33:44:55", string gga = "$GNGGA,030000.00,3540.8742,N,13946.0275,E,1,12,0.8,40.5,M,36.7,M,,*4B")
		{
			var box = new QzNeoBox(new QzNeoBoxOptions
			{
				Capture = Encoding.ASCII.GetBytes(gga + "\r\n"),
				BindAddress = address,
				HttpPort = httpPort,
				WiFiMac = mac,
			});
			box.Start();
			return box;
		}

		/// <summary>Connects from the connect dialog.</summary>
		internal static void Connect(App app, string address, bool mock = false)
		{
			app.Do("tap @fab1");
			app.Do("type @edit_qzneo_ip_address " + address);
			if (mock) app.Do("tap @checkMock");
			app.Do("button positive");
		}

		[Fact]
		public void StreamReachesTheLocationInfoAndThePhonePositionIsMockedUntilOffline()
		{
			using var box = Box("127.0.0.20", 80);
			using var app = new App(("useInternalGps", "true"), ("useFusedLocation", "false"));
			Connect(app, "127.0.0.20", mock: true);

			var info = app.Main.QzNeoLocation.LocationInfo;
			// the name comes with the box's answer to GetParameters; its MAC, the ID, is rewritten just after
			Assert.True(App.WaitFor(() => info.ID == "00-11-22-33-44-55" && info.Latitude != null));
			Assert.Equal((35.681237, 139.767125, 40.5, 1, "QZNEO", "00-11-22-33-44-55"),
				(Math.Round(info.Latitude.Value, 6), Math.Round(info.Longitude.Value, 6), info.Altitude, info.Quality, info.Name, info.ID));
			// the phone's GPS gives the mocked fix, so the map names the QZNEO marker for both; the real GPS is shut out
			app.Do("gps 35.0 139.0");
			SpotListTests.Shown(app, Regex.Escape("\"QZNEO+GPS\" 35.68123667,139.76712500"));
			// the mocked fix is stamped with the time now in epoch milliseconds
			var fix = AndroidHost.Run(() => ((LocationManager)app.Main.GetSystemService(Context.LocationService)).GetLastKnownLocation(LocationManager.GpsProvider));
			Assert.InRange(fix.Time, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 60000, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
			string screen = app.Dump();
			Assert.DoesNotContain("\"GPS\"", screen);
			Assert.Contains("@textViewStatus \"Connected\" color #FFFFFFFF background status_background #FF2E7D32", screen);
			Assert.Contains("notification 1000: QZNEO: Connected with the device at 127.0.0.20:5000. (mock location)", screen);
			Assert.Equal("127.0.0.20", MainActivity.Settings.GetString("LastQzNeoAddress", null));

			app.Do("tap @fab1");
			app.Do("button neutral");
			Assert.True(App.WaitFor(() => AndroidHost.RunningServices.Count == 0));
			screen = app.Dump();
			Assert.Contains("@textViewStatus \"Offline\"", screen);
			Assert.DoesNotContain("notification 1000", screen);
			// the mock is gone: the phone's own GPS reaches the map again
			app.Do("gps 35.0 139.0");
			SpotListTests.Shown(app, Regex.Escape("\"GPS\" 35.00000000,139.00000000"));
		}

		[Fact]
		public void MockSetBeforeAFixIsRemovedWhenTheNotificationDisconnects()
		{
			using var box = Box("127.0.0.24", gga: "$GNGGA,030000.00,,,,,0,00,99.99,,,,,,*7B");
			using var app = new App(("useInternalGps", "true"), ("useFusedLocation", "false"));
			Connect(app, "127.0.0.24", mock: true);
			SpotListTests.Shown(app, Regex.Escape("notification 1000: QZNEO: Connected with the device at 127.0.0.24:5000. (mock location)"));

			app.Do("notification 1000 Disconnect");
			Assert.True(App.WaitFor(() => AndroidHost.RunningServices.Count == 0));
			app.Do("gps 35.0 139.0");
			SpotListTests.Shown(app, Regex.Escape("\"GPS\" 35.00000000,139.00000000"));
		}
	}
}
