using System.IO;
using System.IO.Compression;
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
			Assert.True(App.WaitFor(() => Shown() == "- (no phone position)"), Shown());
			app.Do("gps 35.6895 139.6917");
			var d = new float[1];
			Android.Locations.Location.DistanceBetween(35 + 40.8742 / 60, 139 + 46.0275 / 60, 35.6895, 139.6917, d);
			Assert.True(App.WaitFor(() => Shown() == $"{d[0]:F3} m"), Shown() + " vs " + d[0]);
		}

		[Fact]
		public void ReportErrorSharesAZipOfTheLogFilesEvenWithoutAny()
		{
			using var app = new App();
			string logs = Path.Combine(App.Data, "files", "log");
			if (Directory.Exists(logs)) Directory.Delete(logs, true);
			string[] Report()
			{
				app.Do("menu @nav_reporterror");
				var intent = AndroidHost.StartedIntents.Last().Intent;
				Assert.Equal((Intent.ActionSend, "application/zip"), (intent.Action, intent.Type));
				var uri = (Android.Net.Uri)intent.GetParcelableExtra(Intent.ExtraStream);
				Assert.StartsWith("content://", uri.ToString());
				using var zip = ZipFile.OpenRead(AndroidX.Core.Content.FileProvider.GetFile(uri));
				return zip.Entries.Select(e => new StreamReader(e.Open()).ReadToEnd()).ToArray();
			}
			Assert.Empty(Report());
			AndroidHost.Run(() => CoreDroid.Log.Message("report test"));
			Assert.Contains("report test", Assert.Single(Report()));
		}
	}
}
