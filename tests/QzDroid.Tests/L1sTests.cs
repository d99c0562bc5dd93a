/*
 * Builds QZSS L1S messages bit by bit from the app's own field definitions and wraps them as
 * UBX-RXM-SFRBX frames. It checks them at three levels: the parser (bit order, layout choice,
 * completing day-hour-minute dates), DcReportManager (adding, updating, cancelling, pruning and
 * joining pages), and the running app's L1S and DC report pages, fed through the "SendUbx"
 * broadcast. Defs is loaded once and shared by Frame and Parse, so encoding and decoding use the
 * same layouts. The test that writes definition files on the phone deletes them in a finally
 * block, so later tests load the bundled ones again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Android.Content;
using Android.Host;
using QzDroid.L1sParser;
using QzLibraries.QzPozL1sLibrary.L1sDefinition;
using Xunit;

namespace QzDroid.Tests
{
	public class L1sTests
	{
		/// <summary>
		/// Base field strings for Frame; a test varies one report by calling Replace on one
		/// "Name=value" pair.
		/// </summary>
		const string Eew = "Dc=1 OtD1=18 OtH1=2 OtM1=58 De=40 Ma=65 Ep=309 Ll=3 Lu=5";
		const string Tsunami = "Dc=5 AtMi=4 Dw=3 TaH1_1=3 TaM1_1=30 Th_1=2 Pl_1=481 TaH1_2=3 TaM1_2=40 Th_2=1 Pl_2=380";
		const string Typhoon = "Dc=12 AtMi=6 RtD1=18 Dt=1 Tn=25 Sr=1 Ic=2 LaD=24 LoD=131 ";

		static readonly L1sDefinitionManager Defs = Load();

		static L1sDefinitionManager Load()
		{
			// Registers the code-page encodings before any definitions are read, since .NET has
			// only a few encodings built in without this provider.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			var defs = new L1sDefinitionManager();
			defs.Initialize(Path.Combine(App.Data, "l1s-defs"));
			return defs;
		}

		/// <summary>A UBX-RXM-SFRBX frame whose L1S message has the given "Name=value" fields of the app's layout (others 0).</summary>
		static byte[] Frame(string layout, string fields, byte gnss = 5)
		{
			// Defaults come first and the test's fields after, so a later "Mt=44" replaces the
			// default Mt, because the dictionary indexer overwrites the earlier entry.
			var v = new Dictionary<string, ulong>();
			foreach (var f in ("Pab=83 Mt=43 Rc=1 AtMo=12 AtD=18 AtH=3 Vn=1 " + fields).Split(' ', StringSplitOptions.RemoveEmptyEntries))
			{
				v[f.Split('=')[0]] = ulong.Parse(f.Split('=')[1]);
			}
			// 32 bytes hold 256 bits, enough for the last field used here, which ends at bit 250.
			var m = new byte[32];
			foreach (var d in Defs.FieldDefinitions[layout])
			{
				for (int i = 0; i < d.BitLength; i++)
				{
					// StartBit counts from 1, and bit i of a field, counted from its most
					// significant end, goes to position StartBit-1+i. For example, a 6-bit field
					// at bit 9 holding 43 (101011) sets positions 8, 10, 12 and 13, which makes
					// byte 1 equal 0xAC. Only the low BitLength bits of a value are written, and
					// fields missing from the dictionary stay 0.
					int p = d.StartBit - 1 + i;
					if (v.TryGetValue(d.ParamName, out ulong x) && (x >> (d.BitLength - 1 - i) & 1) == 1) m[p / 8] |= (byte)(0x80 >> (p % 8));
				}
			}
			// Sync bytes, class 0x02 and id 0x13, then a little-endian length of 40: the 8 header
			// bytes that follow plus the 32 message bytes. The first header byte is the GNSS id
			// that the caller picks.
			var frame = new List<byte> { 0xb5, 0x62, 0x02, 0x13, 40, 0, gnss, 2, 1, 0, 8, 0, 2, 0 };
			// Each 4-byte group is stored reversed, as a little-endian 32-bit word, so the
			// message's first byte becomes the last byte of the first word.
			for (int w = 0; w < 32; w += 4) frame.AddRange(new[] { m[w + 3], m[w + 2], m[w + 1], m[w] });
			byte a = 0, b = 0;
			// 8-bit Fletcher checksum over everything after the two sync bytes; the byte sums wrap
			// at 256.
			for (int i = 2; i < frame.Count; i++) { a += frame[i]; b += a; }
			frame.Add(a);
			frame.Add(b);
			return frame.ToArray();
		}

		static L1sMessage Parse(byte[] frame) => new L1sMessage(new BroadcastNavigationDataSubframe(frame), Defs);

		/// <summary>
		/// Goes straight from a field string to whichever DcReport subtype CreateInstance picks for
		/// the parsed message.
		/// </summary>
		static DcReport Report(string layout, string fields) => DcReport.CreateInstance(Parse(Frame(layout, fields)));

		/// <summary>
		/// One Nankai page: page n of of, with each UTF-8 byte of text in its own Te field in
		/// order, so a six-character Japanese text fills Te1 to Te18.
		/// </summary>
		static string Page(int n, int of, string text) => $"Dc=4 AtMi=7 Ie=1 Pn={n} Pm={of} " + string.Join(" ", Encoding.UTF8.GetBytes(text).Select((b, i) => $"Te{i + 1}={b}"));

		static App Started()
		{
			var app = new App();
			// Blocks until L1sInfo.IsInitialized reaches 2 or -1, so that no frame is sent before
			// then.
			Assert.True(App.WaitFor(() => app.Main.QzNeoLocation.L1sInfo.IsInitialized is 2 or -1));
			return app;
		}

		/// <summary>The frames as the service broadcasts them.</summary>
		static void Send(App app, params byte[][] frames)
		{
			// Each broadcast runs through AndroidHost.Run, one intent per frame, in the given
			// order.
			foreach (var f in frames) AndroidHost.Run(() => app.Main.SendBroadcast(new Intent("SendUbx").PutExtra("ubx", f)));
		}

		[Fact]
		public void L1sPageListsQzssMessagesAndATapShowsEveryField()
		{
			using var app = Started();
			app.Do("drawer @nav_l1s");
			// The third frame differs from the second only in its GNSS id, and only two rows are
			// expected to be typed QZSS.
			Send(app, Frame("dcr_earthquake_warning", Eew), Frame("l1s_other", "Mt=63"), Frame("l1s_other", "Mt=63", gnss: 0));
			string screen = app.Dump();
			Assert.Equal(2, screen.Split("@type \"QZSS\"").Length - 1);
			Assert.Contains("@message \"DCR\"", screen);
			Assert.Contains("@sIndex \"緊急地震速報\"", screen);
			Assert.Contains("@message \"63\"", screen);
			app.Do("item @l1sListView 0");
			screen = app.Dump();
			// The values come from the EEW fields: De=40 shows as 40km and Ma=65 as 6.5, and a
			// flag field left unset shows 0.
			Assert.Matches("\"震源の深さ\"\\s+TextView \"40km\"", screen);
			Assert.Matches("\"マグニチュード\"\\s+TextView \"6.5\"", screen);
			Assert.Matches("\"震央地名\"\\s+TextView \"千葉県南東沖\"", screen);
			Assert.Matches("\"予報区フラグ\\(北海道道央\\)\"\\s+TextView \"0\"", screen);
		}

		[Fact]
		public void DcReportPageListsReportsByKindAndTapsPutMarkersOnTheMap()
		{
			using var app = Started();
			app.Do("drawer @nav_dcreport");
			app.Do("wait 300");
			Send(app, Frame("dcr_earthquake_warning", Eew), Frame("dcr_tsunami", Tsunami), Frame("dcr_weather", "Dc=10 AtMi=5 Ar=1 Ww_1=2 Pl_1=130000"));
			string screen = app.Dump();
			Assert.Contains("TextView \"地震情報 (1)\"", screen);
			Assert.Contains("TextView \"気象情報 (1)\"", screen);
			// This weather report carries It=2 and the same area, warning and place as the stored
			// one, and the tab loses its count, so it cancelled that report. The variable screen
			// still holds the dump from before it, which the next assertion uses.
			Send(app, Frame("dcr_weather", "Dc=10 AtMi=8 It=2 Ar=1 Ww_1=2 Pl_1=130000"));
			Assert.Contains("TextView \"気象情報\"", app.Dump());
			Assert.Contains("千葉県南東沖の\\n深さ40kmを震源地とする\\n震度2～震度4\\nマグニチュード6.5の", screen);
			app.Do("tap \"津波情報 (2)\"");
			screen = app.Dump();
			// The expected arrival is 3:30 on the default day 18 of month 12, taken as UTC. Only
			// month, day, hour and minute are printed, so the year only affects the local zone's
			// offset.
			string arrival = new DateTime(2000, 12, 18, 3, 30, 0, DateTimeKind.Utc).ToLocalTime().ToString("MM月dd日 HH時mm分");
			Assert.Contains("TextView \"津波到達予想時刻は" + arrival + "\\n津波の高さは1m", screen);
			// One marker per tsunami region, with coordinates printed to 8 decimals.
			Assert.Contains("\"千葉県\" 35.60470000,140.12330000", screen);
			Assert.Contains("\"静岡県\" 34.97690000,138.38310000", screen);
			// Tapping a region leaves only its marker and centres the camera on it at zoom 5.
			app.Do("tap \"静岡県\"");
			screen = app.Dump();
			Assert.DoesNotContain("\"千葉県\" 35.6047", screen);
			Assert.Contains("camera 34.976900,138.383100 zoom 5", screen);
		}

		[Fact]
		public void DefinitionFilesOnThePhoneAreKeptAndABrokenOneGivesConfigError()
		{
			string dir = Path.Combine(App.Data, "files", "l1s");
			Directory.CreateDirectory(dir);
			try
			{
				// An edited layout in the phone's l1s folder, with rows of start bit, length, name
				// and description. The app reads it in place of the bundled file and leaves it as
				// written.
				File.WriteAllText(Path.Combine(dir, "l1s_other.fld"), "1,8,Pab,edited\n9,6,Mt,edited\n");
				using (var app = Started())
				{
					Assert.Equal("edited", app.Main.QzNeoLocation.L1sInfo.Definitions.FieldDefinitions["l1s_other"][1].Description1);
					Assert.StartsWith("1,8,Pab,edited", File.ReadAllText(Path.Combine(dir, "l1s_other.fld")));
				}
				// A start bit that is not a number makes this file unreadable. The app then sets
				// ConfigError, yet still parses other layouts and does not crash, as the unchanged
				// crash count shows.
				File.WriteAllText(Path.Combine(dir, "dcr_weather.fld"), "x,8,Pab,broken\n");
				int crashes = AndroidHost.Crashes.Count;
				using (var app = Started())
				{
					Assert.NotNull(app.Main.QzNeoLocation.L1sInfo.ConfigError);
					app.Do("drawer @nav_l1s");
					Send(app, Frame("dcr_tsunami", Tsunami));
					app.Do("drawer @nav_dcreport");
					Assert.Contains("TextView \"津波情報\"", app.Dump());
					Assert.Equal(crashes, AndroidHost.Crashes.Count);
				}
			}
			finally
			{
				// Removes the phone's definitions so that later tests load the bundled ones.
				Directory.Delete(dir, true);
			}
		}

		[Theory]
		[InlineData("dcr_flood", "Dc=11", "Pl_1", 130005000100ul)]          // 40 bits over six bytes and two words
		[InlineData("dcr_nankai_trough", "Dc=4", "Crc", 0xABCDEFul)]        // the last 24 bits, 227..250, in the last word
		public void FieldBitsAreReadMsbFirstAcrossBytesAndWords(string layout, string dc, string field, ulong value)
		{
			// The frame carries only Dc and the one field, so a bit placed wrongly across a byte
			// or word boundary changes the value read back. 130005000100 needs 37 bits, which fit
			// in the 40-bit field.
			var msg = Parse(Frame(layout, dc + " " + field + "=" + value));
			Assert.Equal(value, msg.GetFieldValue(field));
		}

		[Theory]
		[InlineData("dcr_marine", "Pab=154 Dc=14", "dcr_marine")]
		[InlineData("dcr_earthquake_warning", "Mt=44 Dc=1", "l1s_other")]
		public void MatchRulesPickTheLayoutByMessageTypeAndCategory(string layout, string fields, string expected)
		{
			// Pab=154 with Dc=14 selects the marine layout. With Mt=44 in place of the default 43,
			// the earthquake fields are still encoded, but the message falls back to l1s_other.
			Assert.Equal(expected, Parse(Frame(layout, fields)).FieldsDefinitionToParse.DefinitionName);
		}

		[Theory]
		[InlineData("dcr_earthquake_warning", "Dc=1 OtD1=18 OtH1=2 OtM1=58", DcEarthquakeWarning.IndexOccurTime, "2026-12-18 03:00", "2026-12-18 02:58")]
		[InlineData("dcr_earthquake_warning", "Dc=1 AtMo=1 AtD=1 AtH=0 AtMi=10 OtD1=31 OtH1=23 OtM1=50", DcEarthquakeWarning.IndexOccurTime, "2027-01-01 00:10", "2026-12-31 23:50")]
		[InlineData("dcr_earthquake_warning", "Dc=1 AtMo=4 AtD=1 AtH=0 AtMi=10 OtD1=31 OtH1=23 OtM1=50", DcEarthquakeWarning.IndexOccurTime, "2026-04-01 00:10", "2026-03-31 23:50")]
		[InlineData("dcr_tsunami", "Dc=5 AtD=31 AtH=23 AtMi=50 TaD1_1=1 TaH1_1=0 TaM1_1=20 Pl_1=481", DcReport.FlagFromDHM | DcReport.FlagFuturePossible | 14, "2026-12-31 23:50", "2027-01-01 00:20")]
		public void DayHourMinuteTimesGetTheMonthAndYearNearestTheAnnouncement(string layout, string fields, uint index, string announced, string expected)
		{
			var report = Report(layout, fields);
			// AnnounceTime is set after the report is created, so Date completes the time against
			// it. Day 31 announced on 1 January gives 31 December of the year before. Day 31
			// announced on 1 April gives 31 March, since April has no 31st. Day 1 announced on 31
			// December gives 1 January of the next year.
			report.AnnounceTime = DateTime.Parse(announced, CultureInfo.InvariantCulture);
			Assert.Equal(DateTime.Parse(expected, CultureInfo.InvariantCulture), report.Date(index));
		}

		/// <summary>
		/// The first text of each list item of the single info: the region names in list order.
		/// </summary>
		static string[] Regions(DcReportManager m) => m.Infos.Single().GetListItems().Select(i => i.Texts[0]).ToArray();

		[Fact]
		public void PerRegionReportsAreUpdatedInPlaceAndCancelledByRegion()
		{
			var m = new DcReportManager();
			Assert.False(m.Add(Report("dcr_tsunami", "Dc=5 AtMi=4 It=2 Pl_1=481")));	// a cancel for nothing stored
			Assert.Empty(m.Infos);
			Assert.True(m.Add(Report("dcr_tsunami", Tsunami)));
			// The same report again changes nothing and returns false. A changed height counts as
			// a change and updates the region in place, keeping both rows.
			Assert.False(m.Add(Report("dcr_tsunami", Tsunami)));
			Assert.True(m.Add(Report("dcr_tsunami", Tsunami.Replace("Th_1=2", "Th_1=3"))));
			Assert.Equal(new[] { "千葉県", "静岡県" }, Regions(m));
			Assert.Contains("津波の高さは3m", m.Infos[0].GetListItems()[0].Texts[1]);
			var culture = CultureInfo.CurrentCulture;
			// Under a culture that writes decimal commas, the latitude must still read 35.6047, so
			// coordinate parsing does not follow the current culture.
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");
			try { Assert.Equal(35.6047, m.Infos[0].GetListItems()[0].Markers[0].Location.Latitude); }
			finally { CultureInfo.CurrentCulture = culture; }
			// A cancel that names place 481 removes only that region, and the other region keeps
			// its row.
			Assert.True(m.Add(Report("dcr_tsunami", "Dc=5 AtMi=4 It=2 Pl_1=481")));
			Assert.Equal(new[] { "静岡県" }, Regions(m));
		}

		[Fact]
		public void TyphoonForecastsAreListedInTimeOrderOnePerElapsedHours()
		{
			var m = new DcReportManager();
			// Typhoon ends in a space so each forecast's fields append cleanly. Forecast times are
			// the reference hour plus Et: 3, 6 and 9 (RtH1=9 with Et=0). The second Et=3 forecast
			// replaces the first, so 965hPa is gone and three markers remain.
			foreach (var f in new[] { "Et=6 Pr=960", "RtH1=9 Et=0 Pr=970", "Et=3 Pr=965", "Et=3 Pr=966" }) m.Add(Report("dcr_typhoon", Typhoon + f));
			var item = m.Infos.Single().GetListItems().Single();
			string text = item.Texts[1];
			Assert.True(text.IndexOf("966hPa") < text.IndexOf("960hPa") && text.IndexOf("960hPa") < text.IndexOf("970hPa"), text);
			Assert.DoesNotContain("965hPa", text);
			Assert.Equal(3, item.Markers.Length);
			Assert.Equal("非常に強い大型\n台風25号", item.Texts[0]);
		}

		[Fact]
		public void NankaiPagesAreJoinedInPageOrderWithPlaceholdersForMissingOnes()
		{
			var m = new DcReportManager();
			// Pages arrive out of order; the missing page 2 shows as □ placeholders, and TextInfo
			// stays null until every page is in.
			m.Add(Report("dcr_nankai_trough", Page(3, 3, "する評価検討")));
			m.Add(Report("dcr_nankai_trough", Page(1, 3, "南海トラフ沿")));
			var info = (DcNankaiTroughEarthquakeInfo)m.Infos.Single();
			Assert.Equal("南海トラフ沿□□□□□□する評価検討\n", info.GetListItems()[0].Texts[1]);
			Assert.Null(info.TextInfo);
			m.Add(Report("dcr_nankai_trough", Page(2, 3, "いの地震に関")));
			Assert.Equal("南海トラフ沿いの地震に関する評価検討", info.TextInfo);
		}

		[Fact]
		public void UnknownArrivalsLocalTimesAndClearedReportsOnThePage()
		{
			string tz = Environment.GetEnvironmentVariable("TZ");
			// With TZ set to Asia/Tokyo and the cache cleared, local times are UTC+9: 3:40 becomes
			// 12:40, 5:00 becomes 14:00 and 2:30 becomes 11:30.
			Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
			TimeZoneInfo.ClearCachedData();
			try
			{
				using var app = Started();
				app.Do("drawer @nav_dcreport");
				app.Do("wait 300");
				// Hour 31 with minute 63 is not a valid time and shows as unknown, as it does for
				// the third volcano report. The Nankai report gets three pages and then an Ie=3
				// page, and the intensity report is followed by its It=2 cancel.
				Send(app, Frame("dcr_tsunami", Tsunami.Replace("TaH1_1=3 TaM1_1=30", "TaH1_1=31 TaM1_1=63")),
					Frame("dcr_nw_pacific_tsunami", "Dc=6 AtMi=4 Tp=1 TaH1_1=31 TaM1_1=63 Th_1=2 Pl_1=1 TaH1_2=5 Th_2=1 Pl_2=3"),
					Frame("dcr_volcano", "Dc=8 AtMi=14 TdD1=18 TdH1=2 TdM1=30 Dw=13 Vo=506 Lg1=4620100"),
					Frame("dcr_volcano", "Dc=8 AtMi=15 TdD1=12 TdH1=2 TdM1=30 Dw=13 Vo=602 Lg1=4620100"),
					Frame("dcr_volcano", "Dc=8 AtMi=16 TdD1=18 TdH1=31 TdM1=63 Dw=13 Vo=503 Lg1=4620100"),
					Frame("dcr_nankai_trough", Page(1, 3, "南海トラフ沿")), Frame("dcr_nankai_trough", Page(2, 3, "いの地震に関")),
					Frame("dcr_nankai_trough", Page(3, 3, "する評価検討")), Frame("dcr_nankai_trough", "Dc=4 AtMi=9 Ie=3 Pn=1 Pm=1"),
					Frame("dcr_earthquake_intensity", "Dc=3 AtMi=20 OtD1=18 OtH1=3 OtM1=15 Es_1=2 Pl_1=13"),
					Frame("dcr_earthquake_intensity", "Dc=3 AtMi=25 It=2 OtD1=18 OtH1=3 OtM1=15"));
				string screen = app.Dump();
				foreach (string tab in new[] { "津波情報 (2)", "北西太平洋津波情報 (2)", "火山情報 (3)", "南海トラフ地震情報", "地震情報" }) Assert.Contains($"TextView \"{tab}\"", screen);
				Assert.DoesNotContain("toast:", screen);

				var reports = app.Main.QzNeoLocation.L1sInfo.DcReports;
				// Runs on the UI thread through AndroidHost.Run and joins each item's texts with
				// "|".
				string[] Texts() => AndroidHost.Run(() => reports.Infos.SelectMany(i => i.GetListItems()).Select(i => string.Join("|", i.Texts)).ToArray());
				var texts = Texts();
				// Seven rows: two for each tsunami kind and three volcano reports; the Nankai and
				// earthquake infos add none.
				Assert.Equal(7, texts.Length);
				Assert.StartsWith("千葉県|津波到達予想時刻は不明\n津波の高さは1m", texts[0]);
				Assert.Contains("静岡県|津波到達予想時刻は12月18日 12時40分", texts[1]);
				Assert.Contains("|津波到達予想時刻は不明\n", texts[2]);
				Assert.Contains("|津波到達予想時刻は12月18日 14時00分", texts[3]);
				Assert.StartsWith("12月18日11時30分ころ\n桜島\n", texts[4]);
				Assert.StartsWith("12月12日11時30分ころ\n西表島北北東海底火山\n", texts[5]);
				Assert.StartsWith("不明\n阿蘇山\n", texts[6]);
				// the cleared Nankai report and the cancelled quake go with the clean-up, which goes on past them
				AndroidHost.Run(() => reports.DeleteOldInfo());
				// Three infos remain, and their rows are unchanged.
				Assert.Equal(3, reports.Infos.Count);
				Assert.Equal(texts, Texts());
			}
			finally
			{
				// Restores the caller's TZ and clears the cache again, so later tests see the
				// usual local zone.
				Environment.SetEnvironmentVariable("TZ", tz);
				TimeZoneInfo.ClearCachedData();
			}
		}

		[Fact]
		public void ReportsOlderThanTenMinutesArePruned()
		{
			var m = new DcReportManager();
			var eew = Report("dcr_earthquake_warning", Eew);
			var tsunami = Report("dcr_tsunami", Tsunami);
			m.Add(eew);
			m.Add(tsunami);
			// The cut is ten minutes: the report 11 minutes old is pruned and the one 9 minutes
			// old is kept. DeleteOldInfo returns true because something was removed.
			eew.UpdatedTimeUTC = DateTime.UtcNow.AddMinutes(-11);
			tsunami.UpdatedTimeUTC = DateTime.UtcNow.AddMinutes(-9);
			Assert.True(m.DeleteOldInfo());
			Assert.IsType<DcTsunamiInfo>(m.Infos.Single());
			Assert.Equal(2, m.Infos[0].GetListItems().Length);
		}
	}
}
