/*
 * These tests run the first tile overlay's provider against files under the app's Map folder.
 * Tiles fetched from a local HTTP listener are stored and served back unchanged. A zoom past the
 * provider's maximum is cut from the stored base tile, and TileArea turns a rotated visible region
 * into a tile range.
 */
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Host;
using Android.Widget;
using SkiaSharp;
using Xunit;
using static QzDroid.TileProvider.TileProviderEx;

namespace QzDroid.Tests
{
	public class TileTests
	{
		/// <summary>A 256 px PNG tile of 4 x 4 cells, cell (i, j) coloured (40 i, 40 j, 200).</summary>
		static byte[] Png()
		{
			using var bitmap = new SKBitmap(256, 256);
			using (var canvas = new SKCanvas(bitmap))
			{
				for (int i = 0; i < 16; i++)
				{
					// Cell i sits at column i % 4 and row i / 4; for i = 7 that is the 64 px
					// square at (192, 64), coloured (120, 40, 200).
					canvas.DrawRect(i % 4 * 64, i / 4 * 64, 64, 64, new SKPaint { Color = new SKColor((byte)(i % 4 * 40), (byte)(i / 4 * 40), 200) });
				}
			}
			return bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
		}

		static ITileProvider Tiles(App app) => app.Main.FindViewById<MapView>(Resource.Id.map).Map.TileOverlays[0].TileProvider;

		[Fact]
		public void DownloadStoresTheVisibleTilesAndGetTileServesThemOffline()
		{
			byte[] png = Png();
			var server = new HttpListener();
			server.Prefixes.Add("http://127.0.0.1:18062/");
			server.Start();
			Task.Run(() =>
			{
				try
				{
					while (true)
					{
						var c = server.GetContext();
						// One of the ten tiles gets a 404, the single failure the closing dialog
						// reports; the empty catch ends the loop once Stop makes GetContext throw.
						c.Response.StatusCode = c.Request.Url.AbsolutePath == "/15/29106/12904.png" ? 404 : 200;
						if (c.Response.StatusCode == 200) c.Response.OutputStream.Write(png);
						c.Response.Close();
					}
				}
				catch { }
			});
			using var app = new App();
			app.Do("provider Local 14 15 dl http://127.0.0.1:18062/{0}/{1}/{2}.png");
			app.Do("map move 35.681 139.767 15");
			app.Do("tap @fabDownload");
			Assert.Contains("\"Tiles: 0 / 10\"", app.Dump());
			app.Do("button positive");
			Assert.True(App.WaitFor(() => AndroidHost.TopDialog?.FindViewById<TextView>(Android.Resource.Id.Message)?.Text == "1 tiles could not be downloaded."));
			server.Stop();

			Assert.True(File.Exists(Path.Combine(App.Data, "files", "Map", "dl", "15", "29105", "12903.png.qz")));
			Assert.Equal(png, Tiles(app).GetTile(29105, 12903, 15).Data);
		}

		[Fact]
		public void GetTileCutsZoomsPastTheMaximumFromTheBaseTile()
		{
			string dir = Path.Combine(App.Data, "files", "Map", "zoom", "15", "100");
			Directory.CreateDirectory(dir);
			// Only the zoom 15 tile exists and nothing listens on port 18063, so the zoom 17 tile
			// can come only from this file.
			File.WriteAllBytes(Path.Combine(dir, "200.png.qz"), Png());
			using var app = new App();
			app.Do("provider Zoom 14 15 zoom http://127.0.0.1:18063/{0}/{1}/{2}.png");

			// zoom 17: 4 x 4 parts of the base tile; part (3, 1) is cell (3, 1)
			using var part = SKBitmap.Decode(Tiles(app).GetTile(403, 801, 17).Data);
			// Zoom 17 splits each zoom 15 tile 4 x 4: 403 = 100 * 4 + 3 and 801 = 200 * 4 + 1 give
			// part (3, 1), 256 / 4 = 64 px wide.
			Assert.Equal(64, part.Width);
			Assert.Equal(new SKColor(120, 40, 200), part.GetPixel(0, 0));
			Assert.Equal(new SKColor(120, 40, 200), part.GetPixel(63, 63));
		}

		[Fact]
		public void GetTileAreaSpansTheTilesOfAllFourCorners()
		{
			// a turned region: each corner is the extreme of one side
			var west = new LatLng(35.65, 139.60);
			var north = new LatLng(35.80, 139.75);
			// The bounds span only west to north, giving x2 3638 and y2 1613; the expected 3639
			// and 1615 come from the east and south corners, as (139.90 + 180) / 360 * 4096 =
			// 3639.75.
			var region = new VisibleRegion(west, new LatLng(35.50, 139.75), north, new LatLng(35.65, 139.90), new LatLngBounds(west, north));
			var area = TileArea.GetTileArea(region, 12);
			Assert.Equal((12, 3636, 1611, 3639, 1615), (area.zoom, area.x1, area.y1, area.x2, area.y2));
		}
	}
}
