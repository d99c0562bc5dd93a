/*
 * Start-up and navigation tests drive an App host by text commands and check the text dump of its
 * screen. The first start shows the map page offline and writes the L1s match file. Each drawer
 * item shows its page alone. Saved settings make the app connect to a local box at start, and the
 * menu opens the version and description activities.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Host;
using Xunit;

namespace QzDroid.Tests
{
	public class StartTests
	{
		[Fact]
		public void StartShowsTheMapPageOfflineAndLoadsTheL1sDefinitions()
		{
			using var app = new App();
			// The dump waits for the L1s state to reach 2, so the ConfigError and file checks run
			// after that load instead of racing it.
			Assert.True(App.WaitFor(() => app.Main.QzNeoLocation.L1sInfo.IsInitialized == 2));
			string screen = app.Dump();
			Assert.Contains("Toolbar @toolBar title \"QzDroid\"", screen);
			Assert.Contains("TextView @textViewStatus \"Offline\"", screen);
			Assert.Contains("MapView @map", screen);
			Assert.DoesNotContain("toast:", screen);
			Assert.Null(app.Main.QzNeoLocation.L1sInfo.ConfigError);
			Assert.True(File.Exists(Path.Combine(App.Data, "files", "l1s", "l1s_match.asn")));
		}

		[Fact]
		public void EachDrawerItemShowsItsPageAloneWithItsCommercialText()
		{
			using var app = new App();
			// Each tuple pairs a drawer item with the one fragment type expected visible and the
			// first line of its commercial text.
			var pages = new (string item, System.Type page, string text)[]
			{
				("nav_nmea", typeof(Pages.ContentNmeaFragment), "The NMEA stream of QZNEO"),
				("nav_gps_nmea", typeof(Pages.ContentGpsNmeaFragment), "Compare the phone GPS with QZNEO"),
				("nav_device_search", typeof(Pages.ContentDeviceSearchPage), "Device search"),
				("nav_distance", typeof(Pages.ContentDistancePage), "Distance"),
				("nav_l1s", typeof(Pages.ContentL1sPage), "L1S messages"),
				("nav_dcreport", typeof(Pages.ContentDcReportPage), "Disaster reports"),
				("nav_map", typeof(Pages.ContentMapFragment), "Positioning with the QZNEO GNSS receiver"),
			};
			foreach (var (item, page, text) in pages)
			{
				app.Do("drawer @" + item);
				// The visible fragment types are compared as a whole array, so a fragment left
				// visible by the previous item also fails.
				Assert.Equal(new[] { page }, AndroidHost.Run(() => app.Main.SupportFragmentManager.Fragments.Where(f => f.IsVisible).Select(f => f.GetType()).ToArray()));
				// The trailing \n makes the text a whole first line, not a prefix of a longer one.
				Assert.Contains($"@textCommercial \"{text}\\n", app.Dump());
			}
		}

		[Fact]
		public void StartConnectsToTheSavedAddressWhenAutoConnectIsOn()
		{
			using var box = TcpTests.Box("127.0.0.31");
			// These settings turn on auto-connect and save the box's address, so the connection
			// comes from start-up alone, without the dialog.
			using var app = new App(("autoConnectQzNeo", "true"), ("LastQzNeoAddress", "127.0.0.31"));
			SpotListTests.Shown(app, "@textViewStatus \"Connected\"");
			Assert.Contains("notification 1000: QZNEO: Connected with the device at 127.0.0.31:5000.", app.Dump());
		}

		[Fact]
		public void VersionPageShowsTheManifestVersionAndWhatIsPageOpens()
		{
			// The expected version text comes from the versionName and versionCode attributes, in
			// the Android namespace, of the manifest under Properties in the test output folder.
			var manifest = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Properties", "AndroidManifest.xml")).Root;
			XNamespace android = "http://schemas.android.com/apk/res/android";
			using var app = new App();
			app.Do("menu @nav_version");
			string screen = app.Dump();
			Assert.StartsWith("activity VersionPageActivity \"Version\"", screen);
			Assert.Contains($"@textVersion \"Version {manifest.Attribute(android + "versionName").Value} (build {manifest.Attribute(android + "versionCode").Value})\"", screen);
			// Up returns to the main activity before the next menu item is opened.
			app.Do("up");
			app.Do("menu @nav_what_qzneo");
			screen = app.Dump();
			Assert.StartsWith("activity ContentWhatIsQzNeoActivity \"What is QZNEO\"", screen);
			Assert.Contains("\"QZNEO is a GNSS receiver box.", screen);
			app.Do("back");
			Assert.StartsWith("activity MainActivity", app.Dump());
		}
	}
}
