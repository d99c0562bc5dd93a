/*
 * Checks three settings features. The internal GPS and fused location checkboxes exclude each
 * other, and the choice is saved. The distance page shows the geodesic distance from the simulated
 * box's fix to the phone position. Report error shares the zipped logs through a content URI.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Android.Content;
using Android.Host;
using Android.Widget;
using Xunit;

namespace QzDroid.Tests
{
	public class SettingsTests
	{
		[Fact]
		public void CheckingOneLocationSourceUnchecksTheOther()
		{
			using var app = new App(("useInternalGps", "false"), ("useFusedLocation", "true"));
			app.Do("menu @nav_infomation");
			// Reads the first two checkboxes as marks, "x" for checked and " " for unchecked:
			// internal GPS first, fused location second.
			string Boxes() => string.Concat(Regex.Matches(app.Dump(), @"CheckBox """" \[(.)\]").Take(2).Select(m => m.Groups[1].Value));
			Assert.Equal(" x", Boxes());
			app.Do("tap \"Use the internal GPS\"");
			Assert.Equal("x ", Boxes());
			app.Do("tap \"Use the fused location\"");
			Assert.Equal(" x", Boxes());
			Assert.False(MainActivity.Settings.GetBoolean("useInternalGps", true));
		}

		[Fact]
		public void DistancePageShowsTheGeodesicDistanceBetweenTheQzNeoFixAndThePhone()
		{
			var gga = "$GNGGA,030000.00,3540.8742,N,13946.0275,E,1,12,0.8,40.5,M,36.7,M,,*4B\r\n";
			using var box = new QzNeo.QzNeoBox(new QzNeo.QzNeoBoxOptions { Capture = System.Text.Encoding.ASCII.GetBytes(gga), BindAddress = "127.0.0.12", HttpPort = 0 });
			box.Start();
			using var app = new App(("LastQzNeoAddress", "127.0.0.12"), ("autoConnectQzNeo", "true"), ("useFusedLocation", "false"));
			app.Do("drawer @nav_distance");
			string Shown() => app.Main.FindViewById<TextView>(Resource.Id.textDistance).Text;
			// Until the phone has a fix, the page shows a placeholder in place of a distance.
			Assert.True(App.WaitFor(() => Shown() == "- (no phone position)"), Shown());
			app.Do("gps 35.6895 139.6917");
			// on the WGS84 ellipsoid: 6888.7911 m
			Assert.True(App.WaitFor(() => Shown() == "6888.791 m"), Shown());
		}

		[Fact]
		public void ReportErrorSharesTheZippedLogs()
		{
			using var app = new App();
			app.Do("menu @nav_reporterror");
			var intent = AndroidHost.StartedIntents.Last().Intent;
			Assert.Equal((Intent.ActionSend, "application/zip"), (intent.Action, intent.Type));
			var uri = (Android.Net.Uri)intent.GetParcelableExtra(Intent.ExtraStream);
			Assert.StartsWith("content://", uri.ToString());
			string zip = AndroidX.Core.Content.FileProvider.GetFile(uri);
			Assert.True(zip.EndsWith(".zip") && File.Exists(zip), zip);
		}
	}
}
