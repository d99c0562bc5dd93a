// Stand-in of Google Maps (Android.Gms.Maps): a map model with markers, polylines, tile overlays and a Web-Mercator camera over a fixed viewport; nothing renders.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Android.Gms.Maps.Model;
using Android.Host;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Android.Gms.Maps
{
	public interface IOnMapReadyCallback
	{
		void OnMapReady(GoogleMap googleMap);
	}

	public sealed class UiSettings : Java.Lang.Object
	{
		public bool ZoomControlsEnabled { get; set; }
		public bool CompassEnabled { get; set; } = true;
		public bool MyLocationButtonEnabled { get; set; } = true;
		public bool MapToolbarEnabled { get; set; } = true;
		public bool IndoorLevelPickerEnabled { get; set; } = true;
		public bool ScrollGesturesEnabled { get; set; } = true;
		public bool ZoomGesturesEnabled { get; set; } = true;
		public bool TiltGesturesEnabled { get; set; } = true;
		public bool RotateGesturesEnabled { get; set; } = true;

		public void SetAllGesturesEnabled(bool enabled)
		{
			ScrollGesturesEnabled = ZoomGesturesEnabled = TiltGesturesEnabled = RotateGesturesEnabled = enabled;
		}
	}

	/// <summary>A camera move: computes the new position from the map's current camera and viewport.</summary>
	public sealed class CameraUpdate : Java.Lang.Object
	{
		internal CameraUpdate(Func<GoogleMap, CameraPosition> apply) { Apply = apply; }

		internal Func<GoogleMap, CameraPosition> Apply { get; }
	}

	public static class CameraUpdateFactory
	{
		public static CameraUpdate NewLatLngZoom(LatLng latLng, float zoom) => new CameraUpdate(m => new CameraPosition(latLng, zoom, 0, 0));

		/// <summary>The largest zoom at which the bounds fit the viewport less the padding on each side, centred on them.</summary>
		public static CameraUpdate NewLatLngBounds(LatLngBounds bounds, int padding) => new CameraUpdate(m => m.Fit(bounds, padding));
	}

	/// <summary>Screen pixels and coordinates of the camera at the moment it was taken (it does not follow later moves).</summary>
	public sealed class Projection : Java.Lang.Object
	{
		readonly double centerX;
		readonly double centerY;
		readonly double world;
		readonly int width;
		readonly int height;

		internal Projection(double centerX, double centerY, double world, int width, int height)
		{
			this.centerX = centerX;
			this.centerY = centerY;
			this.world = world;
			this.width = width;
			this.height = height;
		}

		public LatLng FromScreenLocation(Android.Graphics.Point point)
			=> GoogleMap.FromMercator(centerX + (point.X - width / 2.0) / world, centerY + (point.Y - height / 2.0) / world);

		public VisibleRegion VisibleRegion
		{
			get
			{
				var nearLeft = FromScreenLocation(new Android.Graphics.Point(0, height));
				var nearRight = FromScreenLocation(new Android.Graphics.Point(width, height));
				var farLeft = FromScreenLocation(new Android.Graphics.Point(0, 0));
				var farRight = FromScreenLocation(new Android.Graphics.Point(width, 0));
				return new VisibleRegion(nearLeft, nearRight, farLeft, farRight, new LatLngBounds(nearLeft, farRight));
			}
		}
	}

	/// <summary>
	/// The map: markers, polylines and tile overlays kept in lists, and a camera (target, zoom; no tilt or bearing)
	/// over a viewport of ViewportWidth x ViewportHeight pixels. The public methods under "stand-in" are what a
	/// finger does on the map; they run on the main looper like touch events.
	/// </summary>
	public sealed class GoogleMap : Java.Lang.Object
	{
		public const int MapTypeNone = 0;
		public const int MapTypeNormal = 1;
		public const int MapTypeSatellite = 2;
		public const int MapTypeTerrain = 3;
		public const int MapTypeHybrid = 4;

		/// <summary>
		/// A fixed viewport size for every map, unlike Maps, where the map takes its size from the
		/// view's layout.
		/// </summary>
		public const int ViewportWidth = 1080;
		public const int ViewportHeight = 1600;

		internal const double MaxLatitude = 85.05112877980659;

		public interface IOnMapLoadedCallback
		{
			void OnMapLoaded();
		}

		public interface IInfoWindowAdapter
		{
			View GetInfoContents(Marker marker);
			View GetInfoWindow(Marker marker);
		}

		public interface ICancelableCallback
		{
			void OnCancel();
			void OnFinish();
		}

		public static class OnCameraMoveStartedListener
		{
			public const int ReasonGesture = 1;
			public const int ReasonApiAnimation = 2;
			public const int ReasonDeveloperAnimation = 3;
		}

		public class CameraMoveStartedEventArgs : EventArgs
		{
			public CameraMoveStartedEventArgs(int reason) { Reason = reason; }
			public int Reason { get; }
		}

		public class MapLongClickEventArgs : EventArgs
		{
			public MapLongClickEventArgs(LatLng point) { Point = point; }
			public LatLng Point { get; }
		}

		public class MarkerClickEventArgs : EventArgs
		{
			public MarkerClickEventArgs(bool handled, Marker marker)
			{
				Handled = handled;
				Marker = marker;
			}

			public bool Handled { get; set; }
			public Marker Marker { get; }
		}

		public class MarkerDragEndEventArgs : EventArgs
		{
			public MarkerDragEndEventArgs(Marker marker) { Marker = marker; }
			public Marker Marker { get; }
		}

		readonly object gate = new object();
		readonly List<Marker> markers = new List<Marker>();
		readonly List<Polyline> polylines = new List<Polyline>();
		readonly List<TileOverlay> overlays = new List<TileOverlay>();
		readonly Handler main = new Handler(Looper.MainLooper);
		int nextMarker;
		int nextPolyline;
		int nextOverlay;
		CameraPosition camera = new CameraPosition(new LatLng(0, 0), 2, 0, 0);
		IInfoWindowAdapter infoWindowAdapter;
		Marker infoWindowMarker;
		Action animation;
		ICancelableCallback animationCallback;

		internal GoogleMap() { }

		public int MapType { get; set; } = MapTypeNormal;
		public UiSettings UiSettings { get; } = new UiSettings();
		public float MinZoomLevel => 2f;
		/// <summary>
		/// This is a fixed value here, whereas in Maps the largest zoom depends on the map type and
		/// on the place the camera shows.
		/// </summary>
		public float MaxZoomLevel => 21f;

		public event EventHandler<CameraMoveStartedEventArgs> CameraMoveStarted;
		public event EventHandler<MapLongClickEventArgs> MapLongClick;
		public event EventHandler<MarkerClickEventArgs> MarkerClick;
		public event EventHandler<MarkerDragEndEventArgs> MarkerDragEnd;

		public CameraPosition CameraPosition { get { lock (gate) return camera; } }

		public Projection Projection
		{
			get
			{
				var c = CameraPosition;
				return new Projection(MercatorX(c.Target.Longitude), MercatorY(c.Target.Latitude), WorldSize(c.Zoom), ViewportWidth, ViewportHeight);
			}
		}

		public IReadOnlyList<Marker> Markers { get { lock (gate) return markers.ToList(); } }
		public IReadOnlyList<Polyline> Polylines { get { lock (gate) return polylines.ToList(); } }
		public IReadOnlyList<TileOverlay> TileOverlays { get { lock (gate) return overlays.ToList(); } }

		/// <summary>The marker whose info window is open, or null.</summary>
		public Marker InfoWindowMarker { get { lock (gate) return infoWindowMarker; } }

		public void SetInfoWindowAdapter(IInfoWindowAdapter adapter) => infoWindowAdapter = adapter;

		/// <summary>The model map is drawn as soon as the main looper gets to it.</summary>
		public void SetOnMapLoadedCallback(IOnMapLoadedCallback callback)
		{
			if (callback != null) main.Post(callback.OnMapLoaded);
		}

		public Marker AddMarker(MarkerOptions options)
		{
			if (options.Position == null) throw new Java.Lang.IllegalArgumentException("latlng cannot be null - a position is required.");
			lock (gate)
			{
				var marker = new Marker(this, "m" + nextMarker++, options);
				markers.Add(marker);
				return marker;
			}
		}

		public Polyline AddPolyline(PolylineOptions options)
		{
			lock (gate)
			{
				var polyline = new Polyline(this, "pl" + nextPolyline++, options);
				polylines.Add(polyline);
				return polyline;
			}
		}

		public TileOverlay AddTileOverlay(TileOverlayOptions options)
		{
			lock (gate)
			{
				var overlay = new TileOverlay(this, "to" + nextOverlay++, options.TileProvider);
				overlays.Add(overlay);
				return overlay;
			}
		}

		internal void Remove(Marker marker)
		{
			lock (gate)
			{
				markers.Remove(marker);
				if (infoWindowMarker == marker) infoWindowMarker = null;
				marker.InfoWindow = null;
			}
		}

		internal void Remove(Polyline polyline)
		{
			lock (gate) polylines.Remove(polyline);
		}

		internal void Remove(TileOverlay overlay)
		{
			lock (gate) overlays.Remove(overlay);
		}

		/// <summary>Opens the marker's info window (closing any other): the adapter's window, else its contents, else the default one with the title.</summary>
		internal void ShowInfoWindow(Marker marker)
		{
			if (marker.IsRemoved) return;
			var view = infoWindowAdapter?.GetInfoWindow(marker) ?? infoWindowAdapter?.GetInfoContents(marker);
			if (view == null && marker.Title == null) return;
			lock (gate)
			{
				if (infoWindowMarker != null) infoWindowMarker.InfoWindow = null;
				infoWindowMarker = marker;
				marker.InfoWindow = view;
			}
		}

		#region camera

		internal static double WorldSize(float zoom) => 256.0 * AndroidHost.Resources.DisplayMetrics.Density * Math.Pow(2, zoom);
		internal static double MercatorX(double longitude) => (longitude + 180.0) / 360.0;

		internal static double MercatorY(double latitude)
		{
			double sin = Math.Sin(Math.Clamp(latitude, -MaxLatitude, MaxLatitude) * Math.PI / 180.0);
			return 0.5 - Math.Log((1 + sin) / (1 - sin)) / (4 * Math.PI);
		}

		internal static LatLng FromMercator(double x, double y) => new LatLng(Math.Atan(Math.Sinh(Math.PI * (1 - 2 * y))) * 180.0 / Math.PI, x * 360.0 - 180.0);

		internal CameraPosition Fit(LatLngBounds bounds, int padding)
		{
			double x1 = MercatorX(bounds.Southwest.Longitude);
			double x2 = MercatorX(bounds.Northeast.Longitude);
			if (x2 < x1) x2 += 1; // across the antimeridian
			double y1 = MercatorY(bounds.Northeast.Latitude);
			double y2 = MercatorY(bounds.Southwest.Latitude);
			double width = Math.Max(1, ViewportWidth - 2 * padding);
			double height = Math.Max(1, ViewportHeight - 2 * padding);
			double world = Math.Min(width / (x2 - x1), height / (y2 - y1)); // infinite for a single point: the zoom is clamped
			return new CameraPosition(FromMercator((x1 + x2) / 2, (y1 + y2) / 2), (float)Math.Log2(world / WorldSize(0)), 0, 0);
		}

		void SetCamera(CameraPosition position)
		{
			var target = new LatLng(Math.Clamp(position.Target.Latitude, -MaxLatitude, MaxLatitude), position.Target.Longitude);
			lock (gate) camera = new CameraPosition(target, Math.Clamp(position.Zoom, MinZoomLevel, MaxZoomLevel), 0, 0);
		}

		/// <summary>A move starts: a running animation is cancelled and the listeners are told why.</summary>
		void StartMove(int reason)
		{
			if (animation != null)
			{
				var callback = animationCallback;
				main.RemoveCallbacks(animation);
				animation = null;
				animationCallback = null;
				callback?.OnCancel();
			}
			CameraMoveStarted?.Invoke(this, new CameraMoveStartedEventArgs(reason));
		}

		public void MoveCamera(CameraUpdate update)
		{
			var target = update.Apply(this);
			StartMove(OnCameraMoveStartedListener.ReasonDeveloperAnimation);
			SetCamera(target);
		}

		/// <summary>The camera reaches the target when the duration has passed (on the main looper), at once for 0.</summary>
		public void AnimateCamera(CameraUpdate update, int durationMs, ICancelableCallback callback)
		{
			var target = update.Apply(this);
			StartMove(OnCameraMoveStartedListener.ReasonDeveloperAnimation);
			if (durationMs <= 0)
			{
				SetCamera(target);
				callback?.OnFinish();
				return;
			}
			Action step = null;
			step = () =>
			{
				if (animation != step) return;
				animation = null;
				animationCallback = null;
				SetCamera(target);
				callback?.OnFinish();
			};
			// Until the posted step runs, CameraPosition still reports the old camera, unlike
			// Maps, which moves the camera gradually over the duration.
			animation = step;
			animationCallback = callback;
			main.PostDelayed(step, durationMs);
		}

		#endregion

		#region stand-in: what a finger does

		/// <summary>Long press on the map at a point: raises MapLongClick.</summary>
		public void LongPress(LatLng point) => AndroidHost.Post(() => MapLongClick?.Invoke(this, new MapLongClickEventArgs(point)));

		/// <summary>Tap on a marker: raises MarkerClick; unless handled, the camera centres on it and its info window opens.</summary>
		public void TapMarker(Marker marker) => AndroidHost.Post(() =>
		{
			if (marker.IsRemoved) return;
			var handler = MarkerClick;
			if (handler != null)
			{
				var e = new MarkerClickEventArgs(true, marker);
				handler(this, e);
				if (e.Handled) return;
			}
			StartMove(OnCameraMoveStartedListener.ReasonApiAnimation);
			SetCamera(new CameraPosition(marker.Position, CameraPosition.Zoom, 0, 0));
			marker.ShowInfoWindow();
		});

		/// <summary>Drag a draggable marker to a point: moves it and raises MarkerDragEnd.</summary>
		public void DragMarker(Marker marker, LatLng position) => AndroidHost.Post(() =>
		{
			if (marker.IsRemoved || !marker.Draggable) return;
			marker.Position = position;
			MarkerDragEnd?.Invoke(this, new MarkerDragEndEventArgs(marker));
		});

		/// <summary>Pan (and pinch, when a zoom is given) the map with the fingers: CameraMoveStarted with ReasonGesture, then the move.</summary>
		public void GestureMove(LatLng target, float zoom = float.NaN) => AndroidHost.Post(() =>
		{
			float newZoom = float.IsNaN(zoom) ? CameraPosition.Zoom : zoom;
			StartMove(OnCameraMoveStartedListener.ReasonGesture);
			SetCamera(new CameraPosition(target, newZoom, 0, 0));
		});

		/// <summary>
		/// Draws the tile overlays: asks each overlay's provider, on a background thread as Maps does, for every tile
		/// of the viewport at the integer part of the zoom (cached tiles are not asked again until ClearTileCache).
		/// Returns (zoom, x, y, byte count, -1 for no tile) per tile and overlay.
		/// </summary>
		public IReadOnlyList<(int Zoom, int X, int Y, int Bytes)> RenderTiles()
		{
			List<TileOverlay> targets;
			CameraPosition c;
			lock (gate)
			{
				targets = overlays.ToList();
				c = camera;
			}
			int z = (int)Math.Floor(c.Zoom);
			int n = 1 << z;
			double halfWidth = ViewportWidth / 2.0 / WorldSize(c.Zoom);
			double halfHeight = ViewportHeight / 2.0 / WorldSize(c.Zoom);
			double cx = MercatorX(c.Target.Longitude);
			double cy = MercatorY(c.Target.Latitude);
			int x1 = (int)Math.Floor((cx - halfWidth) * n);
			int x2 = (int)Math.Floor((cx + halfWidth) * n);
			int y1 = Math.Max(0, (int)Math.Floor((cy - halfHeight) * n));
			int y2 = Math.Min(n - 1, (int)Math.Floor((cy + halfHeight) * n));
			var tiles = new List<(int x, int y)>();
			for (int y = y1; y <= y2; y++)
			{
				for (int x = x1; x <= x2; x++)
				{
					if (!tiles.Contains((((x % n) + n) % n, y))) tiles.Add((((x % n) + n) % n, y));
				}
			}
			return Task.Run(() => targets.SelectMany(o => tiles.Select(t => (z, t.x, t.y, o.Render(z, t.x, t.y)))).ToList()).GetAwaiter().GetResult();
		}

		#endregion
	}

	/// <summary>The view of a map; the stand-in's Map property gives the launcher the map it shows.</summary>
	public class MapView : FrameLayout
	{
		public MapView(Context context) : base(context) { }
		public MapView(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public GoogleMap Map { get; } = new GoogleMap();

		/// <summary>
		/// OnMapReady is posted without waiting for any lifecycle calls, whereas the Maps MapView
		/// needs OnCreate forwarded to it before the map becomes ready.
		/// </summary>
		public void GetMapAsync(IOnMapReadyCallback callback) => AndroidHost.Post(() => callback.OnMapReady(Map));
	}

	public class SupportMapFragment : AndroidX.Fragment.App.Fragment
	{
		readonly List<IOnMapReadyCallback> pending = new List<IOnMapReadyCallback>();
		MapView mapView;

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			mapView = new MapView(inflater.Context);
			foreach (var callback in pending) mapView.GetMapAsync(callback);
			pending.Clear();
			return mapView;
		}

		public override void OnDestroyView()
		{
			mapView = null;
		}

		/// <summary>OnMapReady is posted on the main looper once the fragment's view exists.</summary>
		public void GetMapAsync(IOnMapReadyCallback callback)
		{
			if (mapView == null) pending.Add(callback);
			else mapView.GetMapAsync(callback);
		}
	}
}

namespace Android.Gms.Maps.Model
{
	public sealed class LatLng : Java.Lang.Object
	{
		public LatLng(double latitude, double longitude)
		{
			Longitude = -180.0 <= longitude && longitude < 180.0 ? longitude : ((longitude - 180.0) % 360.0 + 360.0) % 360.0 - 180.0;
			Latitude = Math.Max(-90.0, Math.Min(90.0, latitude));
		}

		public double Latitude { get; }
		public double Longitude { get; }

		public override bool Equals(object obj) => obj is LatLng l && l.Latitude == Latitude && l.Longitude == Longitude;
		public override int GetHashCode() => HashCode.Combine(Latitude, Longitude);
		public override string ToString() => "lat/lng: (" + Latitude + "," + Longitude + ")";
	}

	public sealed class LatLngBounds : Java.Lang.Object
	{
		public LatLngBounds(LatLng southwest, LatLng northeast)
		{
			if (southwest.Latitude > northeast.Latitude)
			{
				throw new Java.Lang.IllegalArgumentException("southern latitude exceeds northern latitude (" + southwest.Latitude + " > " + northeast.Latitude + ")");
			}
			Southwest = southwest;
			Northeast = northeast;
		}

		public LatLng Southwest { get; }
		public LatLng Northeast { get; }

		public LatLng Center
		{
			get
			{
				double west = Southwest.Longitude;
				double east = Northeast.Longitude;
				if (west > east) east += 360.0;
				return new LatLng((Southwest.Latitude + Northeast.Latitude) / 2.0, (west + east) / 2.0);
			}
		}

		static bool ContainsLongitude(double west, double east, double longitude) => west <= east ? west <= longitude && longitude <= east : west <= longitude || longitude <= east;

		public override string ToString() => "LatLngBounds{southwest=" + Southwest + ", northeast=" + Northeast + "}";

		/// <summary>The smallest bounds holding the included points, going the shorter way round in longitude.</summary>
		public sealed class Builder : Java.Lang.Object
		{
			double south = double.PositiveInfinity;
			double north = double.NegativeInfinity;
			double west = double.NaN;
			double east = double.NaN;

			public Builder Include(LatLng point)
			{
				south = Math.Min(south, point.Latitude);
				north = Math.Max(north, point.Latitude);
				double longitude = point.Longitude;
				if (double.IsNaN(west))
				{
					west = east = longitude;
				}
				else if (!ContainsLongitude(west, east, longitude))
				{
					if ((west - longitude + 360.0) % 360.0 < (longitude - east + 360.0) % 360.0) west = longitude;
					else east = longitude;
				}
				return this;
			}

			public LatLngBounds Build()
			{
				if (double.IsNaN(west)) throw new Java.Lang.IllegalStateException("no included points");
				return new LatLngBounds(new LatLng(south, west), new LatLng(north, east));
			}
		}
	}

	public sealed class CameraPosition : Java.Lang.Object
	{
		public CameraPosition(LatLng target, float zoom, float tilt, float bearing)
		{
			// Nothing is checked here, whereas the Maps CameraPosition throws on a null target and
			// on a tilt outside 0 to 90.
			Target = target;
			Zoom = zoom;
			Tilt = tilt;
			Bearing = bearing;
		}

		public LatLng Target { get; }
		public float Zoom { get; }
		public float Tilt { get; }
		public float Bearing { get; }

		public override string ToString() => "CameraPosition{target=" + Target + ", zoom=" + Zoom + "}";
	}

	public sealed class VisibleRegion : Java.Lang.Object
	{
		public VisibleRegion(LatLng nearLeft, LatLng nearRight, LatLng farLeft, LatLng farRight, LatLngBounds latLngBounds)
		{
			NearLeft = nearLeft;
			NearRight = nearRight;
			FarLeft = farLeft;
			FarRight = farRight;
			LatLngBounds = latLngBounds;
		}

		public LatLng NearLeft { get; }
		public LatLng NearRight { get; }
		public LatLng FarLeft { get; }
		public LatLng FarRight { get; }
		public LatLngBounds LatLngBounds { get; }
	}

	/// <summary>A marker image: the default pin in a hue, or a drawable resource id (kept as given).</summary>
	public sealed class BitmapDescriptor : Java.Lang.Object
	{
		internal BitmapDescriptor(float? hue, int? resourceId)
		{
			Hue = hue;
			ResourceId = resourceId;
		}

		public float? Hue { get; }
		public int? ResourceId { get; }

		public override string ToString() => Hue != null ? "defaultMarker(hue " + Hue + ")"
			: "resource " + (Android.Content.Res.ResourceTable.Name(ResourceId.Value)?.name ?? "0x" + ResourceId.Value.ToString("x"));
	}

	public static class BitmapDescriptorFactory
	{
		public const float HueGreen = 120f;
		public const float HueBlue = 240f;

		public static BitmapDescriptor DefaultMarker(float hue)
		{
			if (hue < 0f || hue >= 360f) throw new Java.Lang.IllegalArgumentException("Hue must be in [0, 360)");
			return new BitmapDescriptor(hue, null);
		}

		public static BitmapDescriptor FromResource(int resourceId) => new BitmapDescriptor(null, resourceId);
	}

	public sealed class MarkerOptions : Java.Lang.Object
	{
		public LatLng Position { get; private set; }
		public string Title { get; private set; }
		public string Snippet { get; private set; }
		public BitmapDescriptor Icon { get; private set; }
		public bool IsDraggable { get; private set; }
		public float AnchorU { get; private set; } = 0.5f;
		public float AnchorV { get; private set; } = 1f;

		public MarkerOptions SetPosition(LatLng position)
		{
			Position = position;
			return this;
		}

		public MarkerOptions SetTitle(string title)
		{
			Title = title;
			return this;
		}

		public MarkerOptions SetSnippet(string snippet)
		{
			Snippet = snippet;
			return this;
		}

		public MarkerOptions SetIcon(BitmapDescriptor icon)
		{
			Icon = icon;
			return this;
		}

		public MarkerOptions Draggable(bool draggable)
		{
			IsDraggable = draggable;
			return this;
		}

		public MarkerOptions Anchor(float u, float v)
		{
			AnchorU = u;
			AnchorV = v;
			return this;
		}
	}

	public sealed class Marker : Java.Lang.Object
	{
		readonly Maps.GoogleMap map;
		LatLng position;

		internal Marker(Maps.GoogleMap map, string id, MarkerOptions options)
		{
			this.map = map;
			Id = id;
			position = options.Position;
			Title = options.Title;
			Snippet = options.Snippet;
			Icon = options.Icon;
			Draggable = options.IsDraggable;
			AnchorU = options.AnchorU;
			AnchorV = options.AnchorV;
		}

		public string Id { get; }
		public string Title { get; set; }
		public string Snippet { get; set; }
		public Java.Lang.Object Tag { get; set; }
		public float ZIndex { get; set; }
		public bool Draggable { get; set; }
		public BitmapDescriptor Icon { get; private set; }
		public float AnchorU { get; private set; }
		public float AnchorV { get; private set; }
		public bool IsRemoved { get; private set; }
		public bool IsInfoWindowShown => map.InfoWindowMarker == this;

		/// <summary>The view the info window adapter returned when the window was last opened (null for the default window).</summary>
		public View InfoWindow { get; internal set; }

		public LatLng Position
		{
			get => position;
			set => position = value ?? throw new Java.Lang.IllegalArgumentException("latlng cannot be null - a position is required.");
		}

		public void ShowInfoWindow() => map.ShowInfoWindow(this);

		public void Remove()
		{
			IsRemoved = true;
			map.Remove(this);
		}

		public override string ToString() => Id + " \"" + Title + "\" " + Position.Latitude.ToString("F8") + "," + Position.Longitude.ToString("F8")
			+ (Snippet != null ? " (" + Snippet + ")" : "") + (Icon != null ? " " + Icon : "") + " z=" + ZIndex + (Draggable ? " draggable" : "")
			+ (IsInfoWindowShown ? " [info window]" : "");
	}

	public static class JointType
	{
		public const int Default = 0;
		public const int Bevel = 1;
		public const int Round = 2;
	}

	public sealed class PolylineOptions : Java.Lang.Object
	{
		public IList<LatLng> Points { get; } = new List<LatLng>();
		public int Color { get; private set; } = unchecked((int)0xFF000000);
		public float Width { get; private set; } = 10f;
		public int JointType { get; private set; } = Model.JointType.Default;

		public PolylineOptions InvokeColor(int color)
		{
			Color = color;
			return this;
		}

		public PolylineOptions InvokeWidth(float width)
		{
			Width = width;
			return this;
		}

		public PolylineOptions InvokeJointType(int jointType)
		{
			JointType = jointType;
			return this;
		}
	}

	public sealed class Polyline : Java.Lang.Object
	{
		readonly Maps.GoogleMap map;
		List<LatLng> points;

		internal Polyline(Maps.GoogleMap map, string id, PolylineOptions options)
		{
			this.map = map;
			Id = id;
			points = options.Points.ToList();
			Color = options.Color;
			Width = options.Width;
			JointType = options.JointType;
		}

		public string Id { get; }
		public int Color { get; set; }
		public float Width { get; set; }
		public int JointType { get; set; }
		public float ZIndex { get; set; }
		public bool IsRemoved { get; private set; }

		public IList<LatLng> Points
		{
			get => points.ToList();
			set => points = value.ToList();
		}

		public void Remove()
		{
			IsRemoved = true;
			map.Remove(this);
		}

		public override string ToString() => Id + " " + points.Count + " points color " + new Android.Graphics.Color(Color) + " width " + Width + " z=" + ZIndex;
	}

	public interface ITileProvider
	{
		Tile GetTile(int x, int y, int zoom);
	}

	public sealed class Tile : Java.Lang.Object
	{
		/// <summary>
		/// Width and height are dropped in this stub, while the Maps Tile keeps them as fields next
		/// to the data.
		/// </summary>
		public Tile(int width, int height, byte[] data)
		{
			Data = data;
		}

		public byte[] Data { get; }
	}

	public sealed class TileOverlayOptions : Java.Lang.Object
	{
		public ITileProvider TileProvider { get; private set; }

		public TileOverlayOptions InvokeTileProvider(ITileProvider tileProvider)
		{
			TileProvider = tileProvider;
			return this;
		}
	}

	public sealed class TileOverlay : Java.Lang.Object
	{
		readonly Maps.GoogleMap map;
		readonly Dictionary<(int, int, int), Tile> cache = new Dictionary<(int, int, int), Tile>();

		internal TileOverlay(Maps.GoogleMap map, string id, ITileProvider tileProvider)
		{
			this.map = map;
			Id = id;
			TileProvider = tileProvider;
		}

		public string Id { get; }
		public ITileProvider TileProvider { get; }
		public bool IsRemoved { get; private set; }

		public void Remove()
		{
			IsRemoved = true;
			map.Remove(this);
		}

		public void ClearTileCache()
		{
			lock (cache) cache.Clear();
		}

		/// <summary>The byte count of the tile, from the cache or else from the provider; -1 when the provider has none.</summary>
		internal int Render(int zoom, int x, int y)
		{
			Tile tile;
			lock (cache) cache.TryGetValue((zoom, x, y), out tile);
			if (tile == null)
			{
				tile = TileProvider.GetTile(x, y, zoom);
				if (tile == null) return -1;
				lock (cache) cache[(zoom, x, y)] = tile;
			}
			return tile.Data?.Length ?? -1;
		}
	}
}
