using System.Linq;
using System.Text.RegularExpressions;
using Android.Content;
using Android.Host;
using Xunit;
using static QzDroid.Tests.SpotListTests;

namespace QzDroid.Tests
{
	public class MapTests
	{
		[Fact]
		public void BoxFixShowsAsMarkerTrackAndDetailTable()
		{
			using var box = TcpTests.Box("127.0.0.30");
			using var app = new App();
			app.Do("tap @fabShowDetails");
			TcpTests.Connect(app, "127.0.0.30");
			Shown(app, @"marker m\d+ ""QZNEO"" 35\.68123667,139\.76712500 \(Autonomous\)");
			// the track gains a point each second
			Shown(app, @"polyline \S+ ([2-9]|\d\d+) points color #FF0000FF");
			var rows = new[] { ("Latitude", "35.68123667"), ("Longitude", "139.76712500"), ("Altitude", "40.500"), ("Geoid Height", "36.700"), ("Quality", "Autonomous"), ("Num of Sat.", "12"), ("HDOP", "0.80") };
			// The rows must appear in this order, since their patterns are joined with [\s\S]*.
			Shown(app, string.Join(@"[\s\S]*", rows.Select(r => $@"""{Regex.Escape(r.Item1)}""\s+TextView ""{Regex.Escape(r.Item2)}""")));
		}

		[Fact]
		public void PickedMapTypeSetsTheMapAndTheCopyrightLink()
		{
			using var app = new App();
			app.Do("tap @fabType");
			app.Do("tap Satellite");
			string screen = app.Dump();
			Assert.Contains("map type 2,", screen);
			Assert.Contains("@viewCopyright \"Google\"", screen);
			app.Do("tap @fabType");
			app.Do("tap \"OpenStreetMap Standard\"");
			screen = app.Dump();
			Assert.Contains("map type 0,", screen);
			Assert.Contains("tile overlay", screen);
			Assert.Contains("@viewCopyright \"© OpenStreetMap contributors\"", screen);
			app.Do("tap @viewCopyright");
			var intent = AndroidHost.StartedIntents.Last().Intent;
			Assert.Equal((Intent.ActionView, "https://www.openstreetmap.org/copyright"), (intent.Action, intent.Data.ToString()));
		}

		[Theory]
		[InlineData(false, "Internal GPS")]
		[InlineData(true, "Fused location")]
		public void PhoneFixFromTheChosenSourceMovesThePhoneMarker(bool fused, string source)
		{
			// Each case enables exactly one of the two sources.
			using var app = new App(("useInternalGps", (!fused).ToString()), ("useFusedLocation", fused.ToString()));
			app.Do("gps 35.1 139.2");
			Shown(app, $@"marker m\d+ ""GPS"" 35\.10000000,139\.20000000 \({source}\)");
		}
	}
}
