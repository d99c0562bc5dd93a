/*
 * Supplies map tiles to a Google map. For a Google base type it switches the map's own layer; for
 * a provider whose MapType is none it adds a tile overlay that calls back into GetTile. Tiles come
 * first from files saved under the map download folder and otherwise over HTTP from the provider's
 * URL template, with a generated checkerboard image used when nothing can be fetched; zoom levels
 * above the provider's maximum are cut out of a lower-zoom tile. The provider list is read from an
 * embedded XML resource chosen by device language and shown in a picker whose group names appear
 * as disabled header rows. Offline download works out the tiles covering the visible region for
 * each zoom level of the provider, fetches them on a worker thread into the same folder layout the
 * local lookup reads, and reports progress to a non-cancelable dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using Android.Content;
using Android.Graphics;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using CoreDroid;
using QzDroid.TileProvider;
using static QzDroid.TileProvider.TileProviderEx;

namespace QzDroid.TileProvider
{
    /// <summary>
    /// Serves as the overlay's tile source through GetTile and as a back-key callback; each
    /// instance is tied to the GoogleMap given to its constructor.
    /// </summary>
    public class TileProviderEx : Java.Lang.Object, ITileProvider, IBackKeyCallback
    {
        private readonly GoogleMap Map;

        /// <summary>
        /// Subfolder under MainActivity.BaseDirectory that holds downloaded tiles; the download and
        /// the local lookup both build paths from it, so they stay in step.
        /// </summary>
        private const string DownloadMapDirName = "Map";

        /// <summary>
        /// Tile size in pixels, used for the blank image and for the Tile objects handed to the
        /// map; Width also sets the crop size in GetZoomedTile.
        /// </summary>
        public int Width { get; private set; } = 256;
        public int Height { get; private set; } = 256;

        public TileProviderGroupList Providers { get; private set; } = new TileProviderGroupList();

        /// <summary>
        /// Last download dialog shown; it is never cleared, so OnBackKeyPressed relies on IsShowing
        /// to tell whether it is still up.
        /// </summary>
        private AlertDialog dialogPreventFromClosedByBackKey = null;
        /// <summary>
        /// PNG bytes of the checkerboard built by InitializeTile, returned in place of tiles that
        /// cannot be fetched.
        /// </summary>
        private byte[] BlankImage;

        /// <summary>
        /// Created on the first switch to a non-Google provider and removed again when a Google
        /// base type is chosen.
        /// </summary>
        private Android.Gms.Maps.Model.TileOverlay Overlay;

        private TileProviderInfo _SelectedProvider;

        public event EventHandler<TileProviderInfo> OnTileProviderChanged;

        public TileProviderInfo SelectedProvider
        {
            get
            {
                return _SelectedProvider;
            }
            set
            {
                // value must not be null. A Google base type draws its own tiles, so any overlay
                // is removed; otherwise the overlay serves tiles through GetTile.
                if (value.MapType != GoogleMap.MapTypeNone)
                {
                    if (Overlay != null)
                    {
                        Overlay.Remove();
                        Overlay = null;
                    }

                    Map.MapType = value.MapType;
                }
                else
                {
                    if (Overlay == null)
                    {
                        // The base map is switched off before the overlay is added so only the
                        // provider's tiles are drawn.
                        Map.MapType = GoogleMap.MapTypeNone;
                        TileOverlayOptions opt = new TileOverlayOptions();
                        Overlay = Map.AddTileOverlay(opt.InvokeTileProvider(this));
                    }
                    else
                    {
                        // The overlay already calls this instance, so clearing its cache is enough
                        // to make the map request tiles again for the new provider.
                        Overlay.ClearTileCache();
                    }

                    Map.MapType = value.MapType;
                }

                _SelectedProvider = value;

                // Raised on every assignment, including when the same provider is chosen again.
                OnTileProviderChanged?.Invoke(this, value);
            }
        }

        public TileProviderEx(GoogleMap map)
        {
            Map = map;

            try
            {
                // Device language picks which embedded provider list is loaded; every language
                // other than Japanese gets the English list.
                if (Java.Util.Locale.Default.Language == "ja")
                {
                    Providers = TileProviderGroupList.LoadFromResource("QzDroid.TileProvider.map_provider.xml");
                }
                else
                {
                    Providers = TileProviderGroupList.LoadFromResource("QzDroid.TileProvider.map_provider_en.xml");
                }
            }
            catch (System.Exception)
            {
                // A failure while loading leaves Providers as the empty list from its initializer,
                // so a single Google group with the four built-in map types, zoom 1 to 21, is
                // added to it instead.
                TileProviderGroup group = new TileProviderGroup();
                group.Name = "Google Map";
                group.Providers.Add(new TileProviderInfo(GetString(Resource.String.map_name_google_normal), 1, 21, GoogleMap.MapTypeNormal)); 
                group.Providers.Add(new TileProviderInfo(GetString(Resource.String.map_name_google_satellite), 1, 21, GoogleMap.MapTypeSatellite));
                group.Providers.Add(new TileProviderInfo(GetString(Resource.String.map_name_google_hybrid), 1, 21, GoogleMap.MapTypeHybrid));
                group.Providers.Add(new TileProviderInfo(GetString(Resource.String.map_name_google_terrain), 1, 21, GoogleMap.MapTypeTerrain));

                Providers.Groups.Add(group);
            }

            // The first provider of the first group becomes the initial selection, which runs the
            // setter above and so creates or removes the overlay.
            SelectedProvider = Providers.Groups[0].Providers[0];
            // Builds BlankImage once; GetTile and the provider download fall back on it.
            InitializeTile();
        }

        /// <summary>
        /// Reads a string resource through MainActivity.Instance, so that instance must already
        /// exist when the constructor's fallback runs.
        /// </summary>
        private string GetString(int resId)
        {
            Context context = MainActivity.Instance;
            return context.GetString(resId);
        }

        /// <summary>
        /// Lists each group as a header row followed by its providers, so a clicked position
        /// indexes straight into the adapter.
        /// </summary>
        public void ShowSelectMapDialog(Context context)
        {
            ListView lvProvider = new ListView(context);
            TileProviderInfoAdapter adapter = new TileProviderInfoAdapter(context);
            lvProvider.Adapter = adapter;
            foreach (TileProviderGroup group in Providers.Groups)
            {
                // A header entry: only Name is set, so MapType keeps its default of -1 and the
                // adapter shows it as a disabled header.
                adapter.Add(new TileProviderInfo() { Name = group.Name });
                foreach (TileProviderInfo tile in group.Providers)
                {
                    adapter.Add(tile);
                }
            }

            AlertDialog dlg = Tools.CreateDialog(context, true)
                .SetTitle(Resource.String.menu_map)
                .SetView(lvProvider)
                .SetNegativeButton(Android.Resource.String.Cancel, (s, e) =>
                {

                }).Create();
            dlg.Show();
            // Picking a provider assigns it through the setter, which switches the map, and then
            // closes the dialog.
            lvProvider.ItemClick += (s, e) =>
            {
                SelectedProvider = adapter.GetItem(e.Position);
                dlg.Dismiss();
            };
        }

        /// <summary>
        /// True only while the most recent download dialog is still showing, even before Start is
        /// pressed; false when none was ever created.
        /// </summary>
        public bool OnBackKeyPressed()
        {
            if (dialogPreventFromClosedByBackKey != null && dialogPreventFromClosedByBackKey.IsShowing)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Errors raised while preparing, such as a provider without a local folder, end in a
        /// message box here; errors during the download come back through OnFinished.
        /// </summary>
        public void DownloadOfflineMap(Context context)
        {
            try
            {
                DownloadMapProcess download = new DownloadMapProcess(context, this);

                // Google base types have an empty LocalDirName and cannot be saved offline.
                if (SelectedProvider.LocalDirName == null || SelectedProvider.LocalDirName.Length == 0)
                {
                    throw new ApplicationException(context.GetString(Resource.String.mapprovider_cannot_download));
                }
                download.BaseDir = System.IO.Path.Combine(MainActivity.BaseDirectory, DownloadMapDirName, SelectedProvider.LocalDirName);

                int MaxCount = 0;
                // One rectangle per zoom level from the provider's minimum to its maximum, each
                // covering the map's current visible region.
                List<TileArea> tileAreas = TileArea.GetTileList(Map.Projection.VisibleRegion, SelectedProvider.MinZoomLevel, SelectedProvider.MaxZoomLevel);

                foreach (TileArea area in tileAreas)
                {
                    MaxCount += area.Count;
                }
                // The size is only an estimate at 5 KB per tile; for example 38 tiles over all
                // levels show as 194,560 bytes.
                int SizePerCount = 1024 * 5;
                int MaxSize = MaxCount * SizePerCount;

                String formatCount = context.GetString(Resource.String.mapprovider_download_progress);
                String formatSize = context.GetString(Resource.String.dlg_download_size);
                View view = LayoutInflater.FromContext(context).Inflate(Resource.Layout.dlg_download_map, null);
                var viewCount = view.FindViewById<TextView>(Resource.Id.textViewCount); viewCount.Text = string.Format(formatCount, 0, MaxCount);
                var viewSize = view.FindViewById<TextView>(Resource.Id.textViewSize); viewSize.Text = String.Format(formatSize, 0, MaxSize);
                var progress = view.FindViewById<ProgressBar>(Resource.Id.downloadProgress);
                progress.Max = MaxCount;
                progress.Progress = 0;
                
                // Non-cancelable, so Back and outside taps do not close it; Cancel asks the worker
                // to stop and waits up to three seconds for it.
                AlertDialog dlg = Tools.CreateDialog(context, true)
                    .SetCancelable(false)
                    .SetNegativeButton(Android.Resource.String.Cancel, (s, e) =>
                    {
                        download.Cancel();
                    })
                    .SetPositiveButton(Resource.String.dlg_download_start, (EventHandler<DialogClickEventArgs>)null)
                    .SetView(view).Create();

                dlg.Show();
                dialogPreventFromClosedByBackKey = dlg;
                // Setting Click replaces the dialog's own button listener, so pressing Start keeps
                // the dialog open while the download runs; the button is then disabled so it is
                // not pressed twice.
                dlg.GetButton((int)DialogButtonType.Positive).Click += (s, e) =>
                {
                                    dlg.GetButton((int)DialogButtonType.Positive).Enabled = false;
                    // Progress arrives on the worker thread, so the views are updated through
                    // RunOnUiThread; context must be an Activity for this cast.
                    download.OnProgress += (ss, count) =>
                    {
                        (context as Android.App.Activity).RunOnUiThread(() =>
                        {
                            progress.Progress = count;
                            viewCount.Text = string.Format(formatCount, count, MaxCount);
                            viewSize.Text = String.Format(formatSize, count * SizePerCount, MaxSize);
                        });
                    };
                    // A null exception means every tile was saved or already present; otherwise
                    // its message about failed tiles, cancellation or an error is shown.
                    download.OnFinished += (ss, ex) =>
                    {
                        if (ex == null)
                        {
                            Tools.ShowMessage(context, context.GetString(Resource.String.dlg_download_title), context.GetString(Resource.String.mapprovider_download_finished));
                        }
                        else
                        {
                            Tools.ShowMessage(context, context.GetString(Resource.String.dlg_download_title), ex.Message);
                        }

                        dlg.Dismiss();
                    };

                    // The download runs on a new thread, so this handler returns at once.
                    download.Run(tileAreas.ToArray());
                };
            }
            catch (System.Exception ex)
            {
                Tools.ShowMessage(context, context.GetString(Resource.String.dlg_download_title), ex.Message);
            }
        }

        /// <summary>
        /// Draws a checkerboard of 32 pixel squares (256 / 8) in White and WhiteSmoke and keeps it
        /// as PNG bytes in BlankImage.
        /// </summary>
        private void InitializeTile()
        {
            using (Bitmap bm = Bitmap.CreateBitmap(Width, Height, Bitmap.Config.Argb8888))
            {
                Canvas c = new Canvas(bm);
                Paint p = new Paint(PaintFlags.AntiAlias);
                p.SetStyle(Paint.Style.Fill);
                int DIVIDE = 8;
                int dx = Width / DIVIDE;
                int dy = Height / DIVIDE;

                bool BlockColor = false;
                for (int y = 0; y < Height; y += dy)
                {
                    for (int x = 0; x < Width; x += dy)
                    {
                        if (BlockColor)
                        {
                            p.Color = Color.White;
                        }
                        else
                        {
                            p.Color = Color.WhiteSmoke;
                        }

                        c.DrawRect(x, y, x + dx, y + dy, p);

                        // Flipping after each square alternates the colours along a row.
                        BlockColor = !BlockColor;
                    }
                    // A 256 pixel row holds eight squares, an even count, so the colour is flipped
                    // once more at the row end to offset the next row.
                    BlockColor = !BlockColor;
                }

                using (MemoryStream ms = new MemoryStream())
                {
                    // PNG is lossless, so the quality value is ignored.
                    bm.Compress(Bitmap.CompressFormat.Png, 80, ms);
                    BlankImage = ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Called by the overlay for each tile; above the provider's MaxZoomLevel the tile is cut
        /// from a MaxZoomLevel tile, otherwise it is looked up at its own level.
        /// </summary>
        public Tile GetTile(int x, int y, int zoom)
        {
            byte[] image = null;
            if (zoom > SelectedProvider.MaxZoomLevel)
            {
                image = GetZoomedTile(x, y, zoom, SelectedProvider.MaxZoomLevel);
            }
            else
            {
                image = GetTileImage(x, y, zoom);
            }
            return new Tile(Width, Height, image);
        }

        /// <summary>
        /// Finds the base tile containing this tile and crops the matching part: for zoom 20 with
        /// base 18, Scale is 4, so x 10 maps to base x 2, each part is 256 / 4 = 64 pixels wide,
        /// and LocalX is (10 - 8) * 64 = 128.
        /// </summary>
        private byte[] GetZoomedTile(int x, int y, int zoom, int baseZoom)
        {
            double Scale = System.Math.Pow(2, zoom - baseZoom);

            int x2 = (int)(x / Scale);
            int y2 = (int)(y / Scale);

            byte[] baseImage = GetTileImage(x2, y2, baseZoom);
            // When the base tile cannot be fetched this decodes the blank image, which is cropped
            // like any other tile.
            using (Bitmap basetile = BitmapFactory.DecodeByteArray(baseImage, 0, baseImage.Length))
            {
                double TileWidth = Width / Scale;
                double LocalX = (x - (x2 * Scale)) * TileWidth;
                double LocalY = (y - (y2 * Scale)) * TileWidth;

                // Crops a square TileWidth pixels wide starting at (LocalX, LocalY) of the base
                // tile.
                using (Bitmap scaledown = Bitmap.CreateBitmap(basetile, (int)LocalX, (int)LocalY, (int)TileWidth, (int)TileWidth))
                using (MemoryStream ms = new MemoryStream())
                {
                    scaledown.Compress(Bitmap.CompressFormat.Png, 0, ms);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Prefers a downloaded file and falls back to the network, which may yield BlankImage.
        /// </summary>
        public byte[] GetTileImage(int x, int y, int zoom)
        {
            byte[] image = GetTileImageFromLocal(x, y, zoom);
            if (image != null)
            {
                return image; 
            }
            return GetTileImageFromProvider(x, y, zoom);
        }

        /// <summary>
        /// On any failure returns BlankImage when useBlankImage is true, or null when false; the
        /// download passes false so failures are counted and nothing is written for them.
        /// </summary>
        public byte[] GetTileImageFromProvider(int x, int y, int zoom, bool useBlankImage = true)
        {
            // Google base types have an empty BaseUrl, so no request is made for them.
            if (SelectedProvider.BaseUrl == null || SelectedProvider.BaseUrl.Length == 0)
            {
                if (useBlankImage)
                {
                    return BlankImage;
                }
                else
                {
                    return null;
                }
            }

            Java.Net.HttpURLConnection conn = null;
            try
            {
                // BaseUrl is a format string where {0} is the zoom, {1} x and {2} y.
                var url = new Java.Net.URL(string.Format(SelectedProvider.BaseUrl, zoom, x, y));

                conn = (Java.Net.HttpURLConnection)url.OpenConnection();
                conn.AllowUserInteraction = false;
                conn.InstanceFollowRedirects = true;
                conn.RequestMethod = "GET";
                conn.Connect();

                // Only 200 OK counts as success; redirects are followed before the status is read.
                if (conn.ResponseCode != Java.Net.HttpStatus.Ok)
                {
                    Tools.WriteLine("provider returns error: {0}", conn.ResponseMessage);
                    return useBlankImage ? BlankImage : null;
                }

                var InBuffer = new byte[1024 * 8];
                int len = 0;


                // The body is copied in 8 KB chunks, from a stream opened by url.OpenStream, until
                // Read returns -1 at the end of the stream.
                using (var ms = new MemoryStream())
                using (var istream = new Java.IO.BufferedInputStream(url.OpenStream(), InBuffer.Length))
                {
                    while ((len = istream.Read(InBuffer)) != -1)
                    {
                        ms.Write(InBuffer, 0, len);
                    }

                    return ms.ToArray();
                }
            }
            catch (System.Exception ex)
            {
                Tools.WriteLine(ex.Message);
                return useBlankImage ? BlankImage : null;
            }
            finally
            {
                // conn stays null if the URL or the connection could not be created, hence the
                // check.
                if (conn != null)
                {
                    conn.Disconnect();
                    conn.Dispose();
                }
            }
        }

        /// <summary>
        /// Reads BaseDirectory/Map/LocalDirName/zoom/x/y.png.qz, the layout DownloadMapProcess
        /// writes, and returns null when that file is absent.
        /// </summary>
        public byte[] GetTileImageFromLocal(int x, int y, int zoom)
        {
            string filename = System.IO.Path.Combine(MainActivity.BaseDirectory, DownloadMapDirName,
                SelectedProvider.LocalDirName,
                zoom.ToString(), x.ToString(), y.ToString() + ".png.qz");

            if (!System.IO.File.Exists(filename))
            {
                return null;
            }

            // ReadWrite sharing lets the file open while the download thread may still hold it
            // open for writing.
            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) 
            using (BinaryReader sr = new BinaryReader(fs))
            {
                Tools.WriteLine("offline: {0}:{1}, {2}", zoom, x, y);
                return sr.ReadBytes((int)fs.Length);
            }
        }

        /// <summary>
        /// ダウンロードオペレーション
        /// </summary>
        private class DownloadMapProcess
        {
            /// <summary>
            /// Used to look up the cancellation and error message strings.
            /// </summary>
            readonly Context context;
            readonly TileProviderEx providerEx;

            public event EventHandler<int> OnProgress;
            public event EventHandler<Exception> OnFinished;

            /// <summary>
            /// Destination root; DownloadOfflineMap sets it to the provider's folder before calling
            /// Run.
            /// </summary>
            public string BaseDir = "";

            /// <summary>
            /// Set by Cancel and checked by the worker before each tile.
            /// </summary>
            bool StopDownloadRequest = false;
            Thread thread;

            TileArea[] tileAreas;

            public DownloadMapProcess(Context context, TileProviderEx providerEx)
            {
                this.context = context;
                this.providerEx = providerEx;
            }

            /// <summary>
            /// Starts Process on a new thread; OnProgress and OnFinished are raised on that thread,
            /// so handlers must move to the UI thread themselves.
            /// </summary>
            public void Run(TileArea[] tileAreas)
            {
                this.tileAreas = tileAreas;
                thread = new Thread(Process);
                thread.Start();
            }

            private void Process()
            {
                try
                {
                    var WrittenCount = 0;
                    var ErrorCount = 0;
                    foreach (TileArea tileArea in tileAreas)
                    {
                        // Bounds are inclusive on both ends, matching TileArea.Count.
                        for (int y = tileArea.y1; y <= tileArea.y2; y++)
                        {
                            for (int x = tileArea.x1; x <= tileArea.x2; x++)
                            {
                                if (StopDownloadRequest)
                                {
                                    // Cancellation is thrown so all nested loops are left at once;
                                    // the catch below passes it to OnFinished.
                                    throw new Java.Util.Concurrent.CancellationException(context.GetString(Resource.String.dlg_download_cancelled));
                                }

                                string path = System.IO.Path.Combine(BaseDir, tileArea.zoom.ToString(), x.ToString());

                                // CreateDirectory does nothing when the folder already exists.
                                Directory.CreateDirectory(path);

                                path = System.IO.Path.Combine(path, y.ToString() + ".png.qz");

                                // Existing files are kept, so a repeated download fetches only
                                // missing tiles.
                                if (!System.IO.File.Exists(path))
                                {
                                    var buffer = this.providerEx.GetTileImageFromProvider(x, y, tileArea.zoom, false);
                                    if (buffer == null)
                                    {
                                        ErrorCount++;
                                    }
                                    else
                                    {
                                        using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
                                        using (BinaryWriter writer = new BinaryWriter(fs))
                                        {
                                            writer.Write(buffer);
                                        }
                                        Tools.WriteLine(string.Format("Donwloading Lv.{0:D2} x:{1} y:{2}...",
                                            tileArea.zoom, x, y));
                                    }
                                }

                                // Counts every tile visited, skipped and failed ones included, so
                                // the final value equals the sum of the areas' Count and the
                                // progress bar fills.
                                WrittenCount++;

                                OnProgress?.Invoke(this, WrittenCount);
                            }
                        }
                    }

                    if (ErrorCount == 0)
                    {
                        OnFinished?.Invoke(this, null);
                    }
                    else
                    {
                        // A run with failures still keeps the tiles that succeeded and reports how
                        // many failed.
                        OnFinished?.Invoke(this, new ApplicationException(String.Format(context.GetString(Resource.String.dlg_download_errors), ErrorCount)));
                    }
                }
                catch (Java.Util.Concurrent.CancellationException ex)
                {
                    OnFinished?.Invoke(this, ex);
                }
                catch (System.Exception ex)
                {
                    OnFinished?.Invoke(this, ex);
                }
            }
            /// <summary>
            /// Copies thread to a local, sets the stop flag and waits up to 3000 ms for the worker
            /// to end; it returns after that timeout even if the thread is still running.
            /// </summary>
            public void Cancel()
            {
                var thr = thread;
                StopDownloadRequest = true;
                if (thr != null)
                {
                    if (thr.IsAlive)
                    {
                        thr.Join(3000);
                    }
                }
            }
        }

        /// <summary>
        /// An inclusive rectangle of tile numbers at one zoom level.
        /// </summary>
        public class TileArea
        {
            public int zoom;

            public int x1;
            public int y1;
            public int x2;
            public int y2;

            public TileArea() { }

            public TileArea(TileArea area)
            {
                this.zoom = area.zoom;
                x1 = area.x1;
                y1 = area.y1;
                x2 = area.x2;
                y2 = area.y2;
            }

            /// <summary>
            /// Counts include both ends: x1 = 3 and x2 = 5 give 3 columns.
            /// </summary>
            public int CountX { get { return x2 - x1 + 1; } }
            public int CountY { get { return y2 - y1 + 1; } }

            public int Count { get { return CountX * CountY; } }

            /// <summary>
            /// A minZoom greater than maxZoom gives an empty list.
            /// </summary>
            public static List<TileArea> GetTileList(VisibleRegion region, int minZoom, int maxZoom)
            {
                List<TileArea> tileAreas = new List<TileArea>();

                for (int zoom = minZoom; zoom <= maxZoom; zoom++)
                {
                    tileAreas.Add(TileArea.GetTileArea(region, zoom));
                }

                return tileAreas;
            }

            /// <summary>
            /// Converts the four corners of the visible region and keeps the smallest and largest
            /// tile numbers, so a rotated or tilted view is fully covered.
            /// </summary>
            public static TileArea GetTileArea(VisibleRegion region, int zoom)
            {
                TileArea area = new TileArea();
                area.zoom = zoom;

                int TileX, TileY;
                LatLng2TileNo(region.NearLeft, area.zoom, out TileX, out TileY);
                area.x2 = area.x1 = TileX;
                area.y2 = area.y1 = TileY;
                LatLng2TileNo(region.NearRight, area.zoom, out TileX, out TileY);
                area.x1 = System.Math.Min(area.x1, TileX);
                area.x2 = System.Math.Max(area.x2, TileX);
                area.y1 = System.Math.Min(area.y1, TileY);
                area.y2 = System.Math.Max(area.y2, TileY);
                LatLng2TileNo(region.FarLeft, area.zoom, out TileX, out TileY);
                area.x1 = System.Math.Min(area.x1, TileX);
                area.x2 = System.Math.Max(area.x2, TileX);
                area.y1 = System.Math.Min(area.y1, TileY);
                area.y2 = System.Math.Max(area.y2, TileY);
                LatLng2TileNo(region.FarRight, area.zoom, out TileX, out TileY);
                area.x1 = System.Math.Min(area.x1, TileX);
                area.x2 = System.Math.Max(area.x2, TileX);
                area.y1 = System.Math.Min(area.y1, TileY);
                area.y2 = System.Math.Max(area.y2, TileY);

                return area;
            }

            /// <summary>
            /// Projects a point to Web Mercator pixels on a 256 pixel world, scales by 2 to the
            /// power of the zoom and divides by 256 to get the tile number; latitude 0, longitude 0
            /// at zoom 1 gives 128, then 256 after scaling, so tile (1, 1).
            /// </summary>
            public static void LatLng2TileNo(LatLng point, double zoom, out int x, out int y)
            {
                double Lat = point.Latitude * System.Math.PI / 180.0;
                double Lon = point.Longitude * System.Math.PI / 180.0;

                double RadLat = 256.0 / (2 * System.Math.PI);
                double RadLon = 256.0 / (2 * System.Math.PI);

                double tmpX = RadLon * (Lon + System.Math.PI);
                // Y is 128 at the equator and shrinks toward the north.
                double tmpY = -RadLat / 2 * System.Math.Log((1 + System.Math.Sin(Lat)) / (1 - System.Math.Sin(Lat))) + 128.0;

                // A fractional zoom is floored before scaling.
                tmpX *= System.Math.Pow(2, System.Math.Floor(zoom));
                tmpY *= System.Math.Pow(2, System.Math.Floor(zoom));

                x = (int)System.Math.Floor(tmpX / 256.0);
                y = (int)System.Math.Floor(tmpY / 256.0);
            }
        }


        /// <summary>
        /// One selectable map source; it also serves as a group header row when only Name is set.
        /// </summary>
        public class TileProviderInfo
        {
            public string Name { get; set; }
            public string BaseUrl { get; set; }
            public string LocalDirName { get; set; }
            public int MinZoomLevel { get; set; }
            public int MaxZoomLevel { get; set; }
            /// <summary>
            /// -1 marks a header row for the adapter; GoogleMap.MapTypeNone selects the tile
            /// overlay and any other value a Google base map.
            /// </summary>
            public int MapType { get; set; } = -1;
            public double DefaultLatitude { get; set; } = 35.6684415;
            public double DefaultLongitude { get; set; } = 139.6007841;
            public int DefaultZoomLevel { get; set; } = 11;
            public string Description { get; set; } = "";
            public string Copyright { get; set; } = "";
            public string CopyrightUrl { get; set; } = "";
            public string CopyrightDesc { get; set; } = "";

            public TileProviderInfo() { }

            /// <summary>
            /// For an overlay provider fetched from BaseUrl and stored offline under LocalDirName.
            /// </summary>
            public TileProviderInfo(string Name, int MinZoomLevel, int MaxZoomLevel,
                string LocalDirName, string BaseUrl)
            {
                this.MapType = GoogleMap.MapTypeNone;
                this.Name = Name;
                this.LocalDirName = LocalDirName;
                this.BaseUrl = BaseUrl;
                this.MinZoomLevel = MinZoomLevel;
                this.MaxZoomLevel = MaxZoomLevel;
            }

            /// <summary>
            /// For a Google base type; the empty BaseUrl and LocalDirName mean it is neither
            /// fetched nor downloadable.
            /// </summary>
            public TileProviderInfo(string Name, int MinZoomLevel, int MaxZoomLevel,
                int MapType)
            {
                this.MapType = MapType;
                this.Name = Name;
                this.LocalDirName = "";
                this.BaseUrl = "";
                this.MinZoomLevel = MinZoomLevel;
                this.MaxZoomLevel = MaxZoomLevel;
            }

            public override string ToString()
            {
                return this.Name;
            }
        }

        public class TileProviderGroup
        {
            public string Name { get; set; }
            public List<TileProviderInfo> Providers { get; set; } = new List<TileProviderInfo>();
        }

        /// <summary>
        /// Root of the provider XML, read and written with XmlSerializer; the parameterless
        /// TileProviderInfo constructor is what it uses for each entry.
        /// </summary>
        public class TileProviderGroupList
        {
            public List<TileProviderGroup> Groups { get; set; } = new List<TileProviderGroup>();

            public static TileProviderGroupList Load(string FileName)
            {
                var Serializer = new System.Xml.Serialization.XmlSerializer(typeof(TileProviderGroupList));

                using (StreamReader sr = new StreamReader(FileName, Encoding.UTF8))
                {
                    return Serializer.Deserialize(sr) as TileProviderGroupList;
                }
            }

            /// <summary>
            /// Name must match an embedded resource's manifest name, such as the two names the
            /// constructor passes.
            /// </summary>
            public static TileProviderGroupList LoadFromResource(string Name)
            {
                var Serializer = new System.Xml.Serialization.XmlSerializer(typeof(TileProviderGroupList));

                var assm = Assembly.GetExecutingAssembly();

                using (var st = assm.GetManifestResourceStream(Name))
                {
                    return Serializer.Deserialize(st) as TileProviderGroupList;
                }
            }

            /// <summary>
            /// Overwrites any existing file, writing UTF-8.
            /// </summary>
            public void Save(String FileName)
            {
                var Serializer = new System.Xml.Serialization.XmlSerializer(typeof(TileProviderGroupList));

                using (StreamWriter sw = new StreamWriter(FileName, false, Encoding.UTF8))
                {
                    Serializer.Serialize(sw, this);
                }
            }
        }

        public class TileProviderInfoAdapter : ArrayAdapter<TileProviderInfo>
        {
            private const int ResID = Resource.Layout.list_item_maptypes;
            LayoutInflater Inflater = null;

            public TileProviderInfoAdapter(Context context) : base(context, ResID)
            {
                Inflater = context.GetSystemService(Context.LayoutInflaterService) as LayoutInflater;
            }

            /// <summary>
            /// Header rows with MapType -1 are disabled, which keeps them from being clicked in the
            /// picker.
            /// </summary>
            public override bool IsEnabled(int position)
            {
                return !(base.GetItem(position).MapType == -1);
            }

            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                TileProviderInfo info = base.GetItem(position);

                // Recycled views may come from either kind of row, so both branches below set all
                // three visibilities.
                if (convertView == null)
                {
                    convertView = Inflater.Inflate(ResID, null);
                }

                var layoutHeader = convertView.FindViewById<TextView>(Resource.Id.layoutHeader);
                var txtName = convertView.FindViewById<TextView>(Resource.Id.textViewName);
                var txtDesc = convertView.FindViewById<TextView>(Resource.Id.textViewDesc);

                if (IsEnabled(position))
                {
                    layoutHeader.Visibility = ViewStates.Gone;
                    txtName.Visibility = ViewStates.Visible;
                    txtDesc.Visibility = ViewStates.Visible;
                    txtName.Text = info.Name;
                    txtDesc.Text = info.Description;
                }
                else
                {
                    layoutHeader.Visibility = ViewStates.Visible;
                    txtName.Visibility = ViewStates.Gone;
                    txtDesc.Visibility = ViewStates.Gone;
                    layoutHeader.Text = info.Name;
                }

                return convertView;
            }
        }
    }
}
