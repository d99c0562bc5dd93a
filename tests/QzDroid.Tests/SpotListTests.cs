/*
 * Runs the spot list through the app and an in-process location server. It covers adding spots by
 * map long press or the add button, editing names and photos, export, restart, deletion, login
 * errors, the server client's error and re-login handling, sending the phone position, back
 * navigation, and averaging box fixes into a spot. xUnit creates a new instance per test and calls
 * Dispose after each one, which removes the phone's local store. Shown, used by other test classes
 * too, polls the screen dump until a pattern appears.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Android.Host;
using Android.Views;
using LocationServer;
using QzDroid.LocationList;
using QzNeo;
using Xunit;

namespace QzDroid.Tests
{
	public class SpotListTests : IDisposable
	{
		const string Url = "http://127.0.0.1:18051";
		static readonly string Store = Path.Combine(App.Data, "files", "LocationList");

		/// <summary>Leaves the next test an empty phone store.</summary>
		public void Dispose()
		{
			if (Directory.Exists(Store)) Directory.Delete(Store, true);
		}

		static LocationServerHost Server()
		{
			// Listens on the port in Url with one account, whose password the tests give either
			// correctly or wrongly.
			var host = new LocationServerHost(new LocationServerOptions { Port = 18051, Accounts = { ["alice"] = "secret" } });
			host.Start();
			return host;
		}

		/// <summary>
		/// The server flag picks the server or the phone store. An interval of 1 is the value
		/// PhonePositionIsSentToTheServer expects to find in the sent data.
		/// </summary>
		static (string, string)[] Settings(bool server, string password, string sendPhone = "false") => new[]
		{
			("useLocationServer", server.ToString()), ("locationServerAddress", Url), ("locationServerUserName", "alice"),
			("locationServerPassword", password), ("sendQzNeoLocation", "false"), ("sendPhoneLocation", sendPhone), ("sendLocationInterval", "1"),
		};

		/// <summary>Polls the screen until the pattern shows.</summary>
		internal static Match Shown(App app, string pattern)
		{
			// Makes 150 tries 100 ms apart, about 15 seconds; on timeout the exception carries the
			// last dump.
			for (int i = 0; i < 150; i++)
			{
				var m = Regex.Match(app.Dump(), pattern);
				if (m.Success) return m;
				Thread.Sleep(100);
			}
			throw new Xunit.Sdk.XunitException("not shown: " + pattern + "\n" + app.Dump());
		}

		/// <summary>The image ids of the photos in the open edit dialog.</summary>
		static string[] Photos() => AndroidHost.Run(() =>
		{
			var images = (ViewGroup)AndroidHost.TopDialog.FindViewById(Resource.Id.LinearImages);
			// Only children that carry a Tag are counted, so other views in the image row are
			// skipped.
			return Enumerable.Range(0, images.ChildCount).Select(i => images.GetChildAt(i).Tag?.ToString()).Where(t => t != null).ToArray();
		});

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void SpotRoundTripThroughTheMapPage(bool server)
		{
			using var host = Server();
			using (var app = new App(Settings(server, "secret")))
			{
				app.Do("map longpress 35.6 139.7");
				// A new spot is named by its creation time in groups of 8 and 6 digits; the marker
				// id is captured so the marker can be tapped.
				var added = Shown(app, @"marker (m\d+) ""\d{8}_\d{6}"" 35\.60000000,139\.70000000");
				app.Do("map tap " + added.Groups[1].Value);
				app.Do("type @txtIdEdit Tower");
				app.Do("tap @btnAddImage");
				app.Do("camera");
				app.Do("button positive");
				Shown(app, @"marker m\d+ ""Tower"" 35\.60000000,139\.70000000");
				// a tapped row is what the export mails
				app.Do("item @listLocations 0");
				app.Do("tap @fabExport");
				// ExportTemp must hold exactly one file, with Tower as a comma-separated field.
				Assert.Contains(",Tower,", File.ReadAllText(Directory.GetFiles(Path.Combine(App.Data, "files", "ExportTemp")).Single()));
			}
			// After a restart the list and the details come from the store
			using (var app = new App(Settings(server, "secret")))
			{
				Shown(app, @"text1 ""Tower""");
				app.Do("map tap Tower");
				Assert.Equal("", app.Do($"tap \"{Photos().Single()}\""));
				Shown(app, @"activity ImageViewActivity[\s\S]*image bitmap 640x480");
				app.Do("back");
				app.Do("button neutral");
				app.Do("button positive");
				// Waits up to about 15 seconds for the deleted spot to leave the screen; the
				// refresh then checks that it stays gone.
				for (int i = 0; i < 150 && app.Dump().Contains("Tower"); i++) Thread.Sleep(100);
				app.Do("refresh @swipeRefreshLayout");
				Assert.DoesNotContain("Tower", app.Dump());
			}
			// Without the server, the deleted spot leaves no file anywhere in the local store.
			if (!server) Assert.Empty(Directory.GetFiles(Store, "*", SearchOption.AllDirectories));
		}

		[Fact]
		public void PhotoDeletedByLongPressBeforeOkIsNotStored()
		{
			using var app = new App(Settings(false, "secret"));
			app.Do("tap @fabAdd");
			app.Do("type @txtIdEdit Two");
			for (int i = 0; i < 2; i++)
			{
				app.Do("tap @btnAddImage");
				app.Do("camera");
			}
			var taken = Photos();
			// Long tapping the first photo removes it before OK, so after a refresh the reopened
			// dialog holds only the second photo.
			app.Do($"longtap \"{taken[0]}\"");
			app.Do("button positive");
			app.Do("button positive");
			Shown(app, @"marker m\d+ ""Two""");
			app.Do("refresh @swipeRefreshLayout");
			Shown(app, @"marker m\d+ ""Two""");
			app.Do("map tap Two");
			Assert.Equal(new[] { taken[1] }, Photos());
		}

		[Theory]
		[InlineData("button negative")]
		[InlineData("back")]
		public void WrongPasswordBringsTheLoginDialogAndTheRightOneIsSaved(string dismiss)
		{
			using var host = Server();
			using var app = new App(Settings(true, "wrong"));
			// The wrong password from the settings brings up the login dialog already filled in.
			Shown(app, "EditText @editPassword \"wrong\"");
			app.Do(dismiss);
			Shown(app, "toast: Invalid user name or password.");
			app.Do("refresh @swipeRefreshLayout");
			Shown(app, "@editPassword");
			app.Do("type @editPassword secret");
			app.Do("button positive");
			// The right password is written to the settings, and the server then accepts a new
			// spot.
			Assert.True(App.WaitFor(() => MainActivity.Settings.GetString("locationServerPassword", "") == "secret"));
			app.Do("map longpress 35.6 139.7");
			Shown(app, @"marker m\d+ ""\d{8}_\d{6}"" 35\.60000000,139\.70000000");
		}

		[Fact]
		public async Task ServerClientThrowsTheServersMessageAndLogsInAgainAfter401()
		{
			using var app = new App(Settings(false, "secret"));
			var client = new LocationListManagerS2Cloud(app.Main) { BaseUrl = Url, UserName = "alice", Password = "secret" };
			using (Server())
			{
				// The client throws ApplicationException with the server's error text as its
				// message.
				Assert.Equal("No location 'x'.", (await Assert.ThrowsAsync<ApplicationException>(() => client.GetDetailAsync("x"))).Message);
			}
			// A new server knows no token: 401, then the client logs in again with the account it holds
			using (Server())
			{
				Assert.Empty(await client.GetListAsync());
			}
		}

		[Fact]
		public void PhonePositionIsSentToTheServer()
		{
			using var host = Server();
			using var app = new App(Settings(true, "secret", "true"));
			app.Do("gps 35.1 139.2 5");
			// The server stores latitude and longitude with 8 decimals and the interval from the
			// settings.
			Assert.True(App.WaitFor(() => host.GetPositions().Values.Any(p => p["lat"] == "35.10000000" && p["lng"] == "139.20000000" && p["interval"] == "1")));
		}

		[Fact]
		public void BackClosesTheDrawerThenLeavesSelectionModeThenFinishes()
		{
			using var app = new App(Settings(false, "secret"));
			app.Do("map longpress 35.6 139.7");
			Shown(app, @"text1 ""\d{8}_\d{6}""");
			// A long press on a row enters selection mode and up opens the drawer. Each back then
			// undoes one step: the drawer, then the selection, then the activity.
			app.Do("longitem @listLocations 0");
			app.Do("up");
			Assert.Contains("NavigationView @nav_view\n", app.Dump());
			app.Do("back");
			string screen = app.Dump();
			Assert.Contains("NavigationView @nav_view (gone)", screen);
			Assert.Contains("CheckBox \"\" [x]", screen);
			app.Do("back");
			screen = app.Dump();
			Assert.StartsWith("activity MainActivity", screen);
			Assert.DoesNotContain("CheckBox \"\" [x]", screen);
			app.Do("back");
			Assert.Equal("(no activity: the app is closed)", app.Dump());
		}

		[Fact]
		public void MeasureInDetailAveragesTheBoxFixesIntoTheSpot()
		{
			using var app = new App(Settings(false, "secret"));
			// The app connects before the box exists.
			TcpTests.Connect(app, "127.0.0.35");
			app.Do("tap @fabAdd");
			app.Do("tap @btnGetFromNmeaEdit");
			// the box comes up while the dialog is open, with two fixes sent once
			using var box = new QzNeoBox(new QzNeoBoxOptions
			{
				Capture = Encoding.ASCII.GetBytes("$GNGGA,010000.00,3540.0000,N,13946.0000,E,1,10,0.9,10.0,M,36.7,M,,*43\r\n$GNGGA,010001.00,3541.2000,N,13947.2000,E,1,10,0.9,20.0,M,36.7,M,,*41\r\n"),
				BindAddress = "127.0.0.35",
				HttpPort = 0,
				Once = true,
			});
			box.Start();
			// The two fixes are 35°40.0' and 35°41.2', that is 35.666667 and 35.686667, which
			// average 35.676667. Longitudes 139.766667 and 139.786667 average 139.776667, and
			// altitudes 10 and 20 give 15.
			Shown(app, @"@textMeasureCount ""2""");
			app.Do("button positive");
			Shown(app, @"@txtLatitudeEdit ""35\.67666667""[\s\S]*@txtLongitudeEdit ""139\.77666667""[\s\S]*@txtAltitudeEdit ""15\.000""");
			app.Do("button positive");
			Shown(app, @"marker m\d+ ""\d{8}_\d{6}"" 35\.67666667,139\.77666667");
		}
	}
}
