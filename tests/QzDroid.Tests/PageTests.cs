/*
 * Checks two drawer pages and one dialog of the running app. The NMEA page shows the simulated
 * box's sentences, and the phone NMEA page shows only the phone's. The QZNEO settings dialog opens
 * the box's web page in the browser, either at the saved address or for a box found on the network
 * and listed by its MAC address.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Android.Content;
using Android.Host;
using Xunit;
using static QzDroid.Tests.SpotListTests;

namespace QzDroid.Tests
{
	public class PageTests
	{
		[Fact]
		public void NmeaPagesShowTheBoxsAndThePhonesSentences()
		{
			const string phone = "$GPGGA,020000.00,3430.0000,N,13530.0000,E,1,08,1.0,5.0,M,37.0,M,,*66";
			using var box = TcpTests.Box("127.0.0.32");
			using var app = new App();
			TcpTests.Connect(app, "127.0.0.32");
			app.Do("drawer @nav_nmea");
			Shown(app, @"@textNmea ""\$GNGGA,030000\.00,3540\.8742,N,13946\.0275,E,1,12,0\.8,40\.5,M,36\.7,M,,\*4B\\n");
			app.Do("drawer @nav_gps_nmea");
			// The phone's sentence goes to the app through the gpsnmea command.
			app.Do("gpsnmea " + phone);
			// the phone's sentence alone
			Shown(app, "@textNmea \"" + Regex.Escape(phone) + "\"\n");
		}

		[Fact]
		public void QzNeoSettingsOpenTheBoxPageInTheBrowser()
		{
			using var box = TcpTests.Box("127.0.0.34", 80, "02:00:00:00:00:34");
			using var app = new App(("LastQzNeoAddress", "127.0.0.33"));
			(string, string) Opened()
			{
				var intent = AndroidHost.StartedIntents.Last().Intent;
				return (intent.Action, intent.Data?.ToString());
			}
			app.Do("menu @action_settings");
			Assert.Contains("@edit_qzneo_ip_address \"127.0.0.33\"", app.Dump());
			app.Do("button positive");
			// The positive button opens the root page of the saved address as a view intent.
			Assert.Equal((Intent.ActionView, "http://127.0.0.33/"), Opened());
			// or a box found on the network
			app.Do("menu @action_settings");
			Shown(app, @"""QZNEO\(02:00:00:00:00:34\)""");
			app.Do("tap \"QZNEO(02:00:00:00:00:34)\"");
			Assert.Equal((Intent.ActionView, "http://127.0.0.34/"), Opened());
		}
	}
}
