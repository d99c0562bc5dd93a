using System;
using System.Text.RegularExpressions;
using System.Threading;
using Android.Host;
using Android.Widget;
using AndroidX.SwipeRefreshLayout.Widget;
using Xunit;

namespace QzDroid.Tests
{
	/// <summary>The paired Bluetooth box and the attached USB box are set in App's static constructor.</summary>
	public class DeviceTests
	{
		[Fact]
		public void BluetoothStreamsFromThePairedBox()
		{
			using var box = TcpTests.Box("127.0.0.21");
			using var app = new App();
			TcpTests.Connect(app, "bt://00:11:22:33:44:66");

			var info = app.Main.QzNeoLocation.LocationInfo;
			// WaitFor evaluates this on the main thread; a non-null Latitude means that streamed
			// data has reached the location info.
			Assert.True(App.WaitFor(() => info.Latitude != null));
			Assert.Equal(("QZNEO-BT", "00:11:22:33:44:66", 1), (info.Name, info.ID, info.Quality));
			Assert.Contains("\"Connected with QZNEO-BT (00:11:22:33:44:66).\"", app.Dump());
		}

		[Fact]
		public void UsbAsksForPermissionThenOpensTheLineAndStreams()
		{
			using var box = TcpTests.Box("127.0.0.22");
			using var app = new App();
			TcpTests.Connect(app, "usbs://7936.8210:0");

			// the user allows the system's permission dialog once it opens
			var end = DateTime.UtcNow.AddSeconds(15);
			while (app.Do("usb allow") == "no permission request" && DateTime.UtcNow < end) Thread.Sleep(50);
			// This fails if the deadline passed before a permission request appeared.
			Assert.True(DateTime.UtcNow < end);
			var info = app.Main.QzNeoLocation.LocationInfo;
			// the waiting service opens the port on the answer, before its 5 s retry after an error
			Assert.True(App.WaitFor(() => info.Latitude != null, 4000));
			Assert.Contains("@textViewStatus \"Connected\"", app.Dump());
		}

		[Theory]
		[InlineData("usbs://1.2:0", "The USB device was not found.")]
		[InlineData("usbs://7936:0", "USB VID/PID is illegal.")]
		public void UsbAddressErrorsAreShown(string address, string error)
		{
			using var app = new App();
			TcpTests.Connect(app, address);
			// The TextView is fetched once on the main thread; WaitFor reads its Text later, also
			// on the main thread.
			var message = AndroidHost.Run(() => app.Main.FindViewById<TextView>(Resource.Id.textViewConnectState));
			Assert.True(App.WaitFor(() => message.Text == "An error occurred while communicating: " + error));
		}

		[Fact]
		public void SearchListsEachBoxOnceAndATapConnects()
		{
			using var box = TcpTests.Box("127.0.0.23", 80, "02:00:00:00:00:23");
			using var app = new App();
			app.Do("tap @fab1");
			var swipe = AndroidHost.Run(() => AndroidHost.TopDialog.FindViewById<SwipeRefreshLayout>(Resource.Id.layout_swipe_refresh_search_devices));
			// Round 0 checks the search that starts when the dialog opens; round 1 checks the
			// search started by a refresh. Both must list each box exactly once, so a refresh must
			// not add duplicate rows.
			for (int search = 0; search < 2; search++)
			{
				if (search == 1) app.Do("refresh @layout_swipe_refresh_search_devices");
				// Refreshing going false is taken as the end of the search.
				Assert.True(App.WaitFor(() => !swipe.Refreshing));
				string screen = app.Dump();
				foreach (string row in new[] { "image ic_usbmemory_24px", "\"QZNEO USB\"", "\"QZNEO(02:00:00:00:00:23)\"", "\"Type: Network / 127.0.0.23:5000\"", "\"QZNEO-BT(00:11:22:33:44:66)\"" })
				{
					// Assert.Single fails on zero matches as well as on duplicates; Regex.Escape
					// keeps the dots and parentheses literal.
					Assert.Single(Regex.Matches(screen, Regex.Escape(row)));
				}
				// These icons are only required to appear at least once, not exactly once.
				Assert.Contains("image ic_bluetooth_24px", screen);
				Assert.Contains("image ic_router_24px", screen);
			}

			app.Do("tap \"QZNEO(02:00:00:00:00:23)\"");
			// Tapping the network row must store the box's TCP address, with port 5000, as the
			// last used address.
			Assert.Equal("tcp://127.0.0.23:5000", MainActivity.Settings.GetString("LastQzNeoAddress", null));
		}
	}
}
