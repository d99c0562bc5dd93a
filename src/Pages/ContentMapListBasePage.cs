/*
 * Hosts a Google map that shows two live positions, one from QzNeoLocation and one from the
 * phone's GPS or fused provider. Each position is drawn as a marker with a trail polyline of
 * bounded length. After the view is created, a one-second timer calls OnLocationUpdate on a timer
 * thread. That method passes the drawing to the UI thread, but only once the map is ready and the
 * view has been laid out. While tracing is on, each tick gives JumpToLocation a target region,
 * which it stores under a lock for OnMapLoaded to apply to the camera. A user pan turns tracing
 * off and shows the trace button, and pressing that button turns tracing back on.
 */
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Text;
using AndroidX.Fragment.App;
using CoreDroid;
using Google.Android.Material.FloatingActionButton;
using QzDroid.TileProvider;
using System;
using System.Collections.Generic;
using System.Threading;
#nullable enable

namespace QzDroid.Pages
{
	public class ContentMapListBasePage : ContentFragmentBase, ViewTreeObserver.IOnGlobalLayoutListener, GoogleMap.IOnMapLoadedCallback, IOnMapReadyCallback
	{
		protected View? viewThis;
		/// <summary>
		/// Becomes true on the first global layout and stays true; OnLocationUpdate draws nothing
		/// before then, so OnMapLoaded can rely on View.Width and View.Height being measured.
		/// </summary>
		protected bool IsViewEnabled = false;
		protected GoogleMap? Map;
		/// <summary>
		/// Zoom that tracing asks for; OnMapLoaded uses it only when the target region fits inside
		/// the screen at that zoom.
		/// </summary>
		public float MaxZoomLevelToMoveCamera = 19.0f;

		private FloatingActionButton? fabType;
		private TextView? viewCopyright;
		protected TileProviderEx? TileProvider;
		private Timer? LocationUpdateTimer;
		private FloatingActionButton? fabTrace;
		private Marker? markerQzNeo;
		private Marker? markerGps;
		private Polyline? polylineQzNeo;
		private Polyline? polylineGps;
		private PolylineOptions polylineQzNeoOptions = new PolylineOptions();
		private PolylineOptions polylineGpsOptions = new PolylineOptions();
		/// <summary>
		/// Upper bound on trail points per polyline; OnMapReady replaces it with the "MaxPolylines"
		/// setting, which defaults to 1000.
		/// </summary>
		private int MaxPolylineCount = 10;

		/// <summary>
		/// Pending camera target written by JumpToLocation and read by OnMapLoaded; both hold
		/// NewMapViewRegionLock, and a null region means nothing is pending.
		/// </summary>
		private LatLngBounds? NewMapViewRegion = null;
		/// <summary>
		/// -1 means no zoom was requested, so the camera fits the bounds instead.
		/// </summary>
		private float NewMapViewZoom = -1.0f;
		private readonly object NewMapViewRegionLock = new object();

		public ContentMapListBasePage() { }
		public static AndroidX.Fragment.App.Fragment NewInstance(Context context)
		{
			return new ContentMapFragment();
		}

		/// <summary>
		/// Registers this page as a layout listener so IsViewEnabled flips on after the first
		/// layout. Returns null if inflation throws.
		/// </summary>
		public View CreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState, int resId)
		{
			try
			{
				var view = inflater.Inflate(resId, null);
				view.ViewTreeObserver.AddOnGlobalLayoutListener(this);

				return view;
			}
			catch (Exception ex)
			{
				Log.Message(ex);
				return null;
			}
		}

		public void OnGlobalLayout()
		{
			IsViewEnabled = true;
		}

		public override void OnViewCreated(View view, Bundle savedInstanceState)
		{
			try
			{
				viewThis = view;

				base.OnViewCreated(view, savedInstanceState);

				// The map arrives asynchronously through OnMapReady, so Map stays null and
				// location ticks are ignored until then.
				ChildFragmentManager.FindFragmentById(Resource.Id.map).JavaCast<SupportMapFragment>().GetMapAsync(this);
				// Must follow the assignment of viewThis, because ChangeFabsLayout looks up the
				// button row through it.
				ChangeFabsLayout();

				fabType = view.FindViewById<FloatingActionButton>(Resource.Id.fabType);
				fabType.Click += FabType_Click;

				fabTrace = view.FindViewById<FloatingActionButton>(Resource.Id.fabTrace);
				// Hidden means tracing is on, because IsTracing reads this visibility.
				fabTrace.Visibility = ViewStates.Gone;
				fabTrace.Click += FabTrace_Click;

				viewCopyright = view.FindViewById<TextView>(Resource.Id.viewCopyright);
				viewCopyright.Click += ViewCopyright_Click;

				LocationUpdateTimer?.Dispose();
				// State is the start tick, logged as the ID on each tick; a due time of 0 fires at
				// once, then every 1000 ms on a timer thread.
				LocationUpdateTimer = new Timer(new TimerCallback(OnLocationUpdate), DateTime.Now.Ticks, 0, 1000);
			}
			catch (Exception ex)
			{
				Log.Message(ex);
			}
		}

		public override void OnDestroy()
		{
			try
			{
				base.OnDestroy();

				// Disposing stops the per-second callbacks, so no drawing is posted to a destroyed
				// fragment.
				if (LocationUpdateTimer != null)
				{
					LocationUpdateTimer.Dispose();
					LocationUpdateTimer = null;
				}
			}
			catch (Exception ex)
			{
				Log.Message(ex);
			}
		}

		public override void OnConfigurationChanged(Configuration newConfig)
		{
			base.OnConfigurationChanged(newConfig);

			try
			{
				ChangeFabsLayout();
			}
			catch (Exception ex)
			{
				Log.Message(ex);
			}
		}

		/// <summary>
		/// Landscape lays the buttons out in a row and portrait in a column; any other orientation
		/// value leaves the current layout as it is.
		/// </summary>
		private void ChangeFabsLayout()
		{
			var llFabs = viewThis.FindViewById<LinearLayout>(Resource.Id.llFabs);
			if (llFabs == null)
			{
				return;
			}
			var orientation = Resources.Configuration.Orientation;
			if (orientation == Android.Content.Res.Orientation.Landscape)
			{
				llFabs.Orientation = Android.Widget.Orientation.Horizontal;
			}
			else if (orientation == Android.Content.Res.Orientation.Portrait)
			{
				llFabs.Orientation = Android.Widget.Orientation.Vertical;
			}
		}

		public virtual void OnMapReady(GoogleMap googleMap)
		{
			try
			{
				googleMap.UiSettings.ZoomControlsEnabled = false;
				googleMap.UiSettings.CompassEnabled = true;
				googleMap.UiSettings.MyLocationButtonEnabled = false;
				googleMap.UiSettings.MapToolbarEnabled = false;
				googleMap.UiSettings.IndoorLevelPickerEnabled = true;
				googleMap.UiSettings.SetAllGesturesEnabled(true);
				googleMap.SetInfoWindowAdapter(new MyInfoWindowAdapter(LayoutInflater));
				googleMap.CameraMoveStarted += Map_CameraMoveStarted;
				googleMap.SetOnMapLoadedCallback(this);

				// Trail styles are set here once and reused, since UpdatePolyline rebuilds each
				// polyline from these options.
				polylineQzNeoOptions.InvokeColor((int)Color.Blue);
				polylineQzNeoOptions.InvokeWidth(12);
				polylineQzNeoOptions.InvokeJointType(JointType.Round);

				polylineGpsOptions.InvokeColor((int)Color.Green);
				polylineGpsOptions.InvokeWidth(12);
				polylineGpsOptions.InvokeJointType(JointType.Round);

				MaxPolylineCount = MainActivity.Settings!.GetInt("MaxPolylines", 1000);

				// Map is assigned after all setup so OnLocationUpdate sees a configured map; if
				// anything above throws, Map stays null and nothing is drawn.
				Map = googleMap;
				TileProvider = new TileProviderEx(Map);
				TileProvider.OnTileProviderChanged += TileProvider_OnTileProviderChanged;
			}
			catch (Exception ex)
			{
				Log.Message(ex);
			}
		}

		/// <summary>
		/// Ground distance in metres, which Location.DistanceBetween writes into results[0].
		/// </summary>
		public float CalcDistance(LatLng p0, LatLng p1)
		{
			var results = new float[1];
			Android.Locations.Location.DistanceBetween(p0.Latitude, p0.Longitude, p1.Latitude, p1.Longitude, results);
			return results[0];
		}

		private void FabType_Click(object sender, EventArgs e)
		{
			try
			{
				TileProvider.ShowSelectMapDialog(Context);
			}
			catch (Exception ex)
			{
				Log.Message(ex);
			}
		}

		private void TileProvider_OnTileProviderChanged(object sender, TileProviderEx.TileProviderInfo e)
		{
			try
			{
				viewCopyright.TextFormatted = HtmlCompat.FromHtml($"<u>{e.Copyright}</u>", HtmlCompat.FromHtmlModeCompact);
				viewCopyright.Tag = e.CopyrightUrl;
			}
			catch (Exception ex)
			{
				Log.Message(ex);
			}
		}

		private void ViewCopyright_Click(object sender, EventArgs e)
		{
			try
			{
				if (viewCopyright.Tag == null)
				{
					return;
				}

				var intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse((string)viewCopyright.Tag));
				intent.SetFlags(ActivityFlags.ClearTop);
				intent.AddFlags(ActivityFlags.NoHistory);
				StartActivity(intent);
			}
			catch (Exception ex)
			{
				Log.Message(ex);
			}
		}

		/// <summary>
		/// Tracing is encoded in the trace button itself: a hidden button means the camera follows
		/// the markers, and a visible one lets the user resume.
		/// </summary>
		protected bool IsTracing
		{
			get
			{
				return (fabTrace.Visibility == ViewStates.Gone);
			}
			set
			{
				fabTrace.Visibility = (value ? ViewStates.Gone : ViewStates.Visible);
			}
		}

		/// <summary>
		/// Only a user gesture ends tracing; camera moves made by JumpToLocation or by the API do
		/// not.
		/// </summary>
		private void Map_CameraMoveStarted(object sender, GoogleMap.CameraMoveStartedEventArgs e)
		{
			try
			{
				if (!IsTracing)
				{
					return;
				}
				if (e.Reason != GoogleMap.OnCameraMoveStartedListener.ReasonGesture)
				{
					return;
				}

				IsTracing = false;
				fabTrace.Visibility = ViewStates.Visible;
			}
			catch (Exception ex)
			{
				Log.Message(ex);
			}
		}

		private void FabTrace_Click(object sender, EventArgs e)
		{
			try
			{
				IsTracing = true;
				// Runs a tick at once so the camera jumps back without waiting up to a second for
				// the timer.
				OnLocationUpdate(null);
			}
			catch (Exception ex)
			{
				Log.Message(ex);
			}
		}

		/// <summary>
		/// Called on a timer thread with the start tick, or directly with null from FabTrace_Click.
		/// All map work goes through RunOnUiThread, and the lambda checks Context again because the
		/// fragment may detach before it runs.
		/// </summary>
		protected virtual void OnLocationUpdate(object startTick)
		{
			try
			{
				Tools.WriteLine("ID:{5} Location: {0}: {1:F8}, {2:F8}, {3:F3} : {4}", QzNeoLocation.CurrentDateTime, QzNeoLocation.Latitude, QzNeoLocation.Longitude, QzNeoLocation.Altitude, QzNeoLocation.QualityMessage, startTick);
				if (Map == null)
				{
					return;
				}
				if (!IsViewEnabled)
				{
					return;
				}
				Activity?.RunOnUiThread(() =>
				{
					try
					{
						if (Context == null)
						{
							return;
						}

						bool enabled;
						var qzNeoDisplayName = "QZNEO";

						// The GPS marker is shown only if one of the two settings is on and a
						// GpsLocation exists; otherwise its marker and trail are cleared.
						if ((MainActivity.Settings!.GetBoolean("useInternalGps", false) || MainActivity.Settings!.GetBoolean("useFusedLocation", false)) && (GpsLocation != null))
						{
							using var gpsLocation = new LatLng(GpsLocation.Latitude, GpsLocation.Longitude);
							// A mock-provider fix, or latitude or longitude exactly 0, hides the
							// GPS marker and erases its trail.
							enabled = (GpsLocation.IsLocationAvailable && !GpsLocation.IsFromMockProvider);
							enabled &= (GpsLocation.Latitude != 0 && GpsLocation.Longitude != 0);
							var quality = GetString(GpsLocation.IsFusedProvider ? Resource.String.FusedLocation : Resource.String.InternalGPSLoaction);
							UpdateMarker(gpsLocation, GpsLocation.Altitude, "GPS", quality, enabled, BitmapDescriptorFactory.HueGreen, ref markerGps);
							if (markerGps != null)
							{
								markerGps.ZIndex = 3;
							}
							UpdatePolyline(gpsLocation, enabled, ref polylineGps, ref polylineGpsOptions);
							if (GpsLocation.IsFromMockProvider)
							{
								// With a mock provider the GPS data feeds QZNEO, so the QZNEO
								// marker's title says so.
								qzNeoDisplayName = "QZNEO+GPS";
							}
						}
						else
						{
							UpdateMarker(null, 0, null, null, false, 0, ref markerGps);
							UpdatePolyline(null, false, ref polylineGps, ref polylineGpsOptions);
						}

						MainActivity.Instance.QzNeoLocation.CheckUnupdatedLocationListItem(10000);

						// Missing coordinates become 0,0, but the marker only shows when Quality
						// is above 0, so that fallback point is never drawn.
						using var location = new LatLng(QzNeoLocation.Latitude ?? 0, QzNeoLocation.Longitude ?? 0);
						enabled = (QzNeoLocation.Quality ?? 0) > 0;
						var altitude = QzNeoLocation.Altitude ?? 0;

						UpdateMarker(location, altitude, qzNeoDisplayName, QzNeoLocation.QualityMessage, enabled, BitmapDescriptorFactory.HueBlue, ref markerQzNeo);
						if (markerQzNeo != null)
						{
							// A higher ZIndex keeps QZNEO (4) drawn above GPS (3).
							markerQzNeo.ZIndex = 4;
						}
						UpdatePolyline(location, enabled, ref polylineQzNeo, ref polylineQzNeoOptions);

						if (!IsTracing)
						{
							return;
						}

						// Targets are the visible markers with valid fixes; with none,
						// JumpToLocation leaves the camera alone, and with two, the region spans
						// both.
						var targets = new List<LatLng>();
						if (markerQzNeo != null && (QzNeoLocation.Quality ?? 0) > 0)
						{
							targets.Add(markerQzNeo.Position);
						}
						if (markerGps != null && GpsLocation!.IsLocationAvailable)
						{
							targets.Add(markerGps.Position);
						}

						JumpToLocation(targets.ToArray(), MaxZoomLevelToMoveCamera);
					}
					catch (Exception ex)
					{
						Log.Message(ex);
					}
				});
			}
			catch (Exception ex)
			{
				Log.Message(ex);
			}
		}

		/// <summary>
		/// Only records the target region and zoom, then calls OnMapLoaded to try applying them at
		/// once. If that fails, the region stays pending and the next OnMapLoaded call retries it.
		/// </summary>
		protected void JumpToLocation(LatLng[] targets, float zoom = -1.0f)
		{
			if (targets.Length == 0)
			{
				return;
			}

			var builder = new LatLngBounds.Builder();
			foreach (var target in targets)
			{
				builder.Include(target);
			}
			lock (NewMapViewRegionLock)
			{
				NewMapViewRegion = builder.Build();
				NewMapViewZoom = zoom;
			}
			OnMapLoaded();
		}

		public void OnMapLoaded()
		{
			try
			{
				lock (NewMapViewRegionLock)
				{
					if (NewMapViewRegion == null)
					{
						return;
					}

					// Distance in metres from the current camera centre to the target centre,
					// which decides below whether to jump or to animate.
					var currentDistance = CalcDistance(Map.CameraPosition.Target, NewMapViewRegion.Center);

					try
					{
						var mapViewRegionDistance = CalcDistance(NewMapViewRegion.Northeast, NewMapViewRegion.Southwest);
						CameraUpdate? camera = null;
						float currentMapViewRegionDistance = 0;
						if (NewMapViewZoom != -1.0f)
						{
							// Screen diagonal in metres at the current zoom. Each zoom step halves
							// the distance, so the factor scales it to the requested zoom. For
							// example, an 800 m diagonal at zoom 17 with target 19 gives 800 ×
							// 0.25 = 200 m.
							currentMapViewRegionDistance = CalcDistance(Map.Projection.FromScreenLocation(new Point(0, 0)), Map.Projection.FromScreenLocation(new Point(View.Width, View.Height)));
							currentMapViewRegionDistance *= (float)Math.Pow(0.5, NewMapViewZoom - Map.CameraPosition.Zoom);
						}
						// If the targets span less than that diagonal, the camera centres on them
						// at the requested zoom; otherwise it fits the bounds with 200 px padding.
						if ((NewMapViewZoom != -1.0f) && mapViewRegionDistance < currentMapViewRegionDistance)
						{
							camera = CameraUpdateFactory.NewLatLngZoom(NewMapViewRegion.Center, NewMapViewZoom);
						}
						else
						{
							camera = CameraUpdateFactory.NewLatLngBounds(NewMapViewRegion, 200);
						}
						// Targets more than 20 km away are reached with an instant move, and
						// nearer ones with a 100 ms animation.
						if (currentDistance > 20000.0f)
						{
							Map.MoveCamera(camera);
						}
						else
						{
							Map.AnimateCamera(camera, 100, null);
						}

						// Cleared only after the camera update succeeds; if it throws, the empty
						// catch keeps the region so a later call retries.
						NewMapViewRegion = null;
						NewMapViewZoom = -1.0f;
					}
					catch (Exception) { }
				}
			}
			catch (Exception ex)
			{
				Log.Message(ex);
			}
		}

		/// <summary>
		/// Keeps one marker per source. When disabled, the marker is removed and the ref is set to
		/// null. When enabled, the marker is created or moved, and its Tag is replaced with the
		/// values that MyInfoWindowAdapter shows.
		/// </summary>
		private void UpdateMarker(LatLng location, double altitude, string title, string quality, bool enabled, float hue, ref Marker? marker)
		{
			if (!enabled)
			{
				if (marker != null)
				{
					marker.Remove();
					marker.Dispose();
					marker = null;
				}
				return;
			}

			if (marker == null)
			{
				var options = new MarkerOptions();
				options.SetPosition(location);
				options.SetTitle(title);
				options.SetIcon(BitmapDescriptorFactory.DefaultMarker(hue));
				marker = Map!.AddMarker(options);
				marker.Tag = new MyInfoWindowAdapter.Values()
				{
					Title = title,
					Latitude = location.Latitude,
					Longitude = location.Longitude,
					Altitude = altitude,
					Quality = quality,
				};
			}
			else
			{
				marker.Position = location;
				marker.Title = title;
				marker.Snippet = quality;
				marker.Tag = new MyInfoWindowAdapter.Values()
				{
					Title = title,
					Latitude = location.Latitude,
					Longitude = location.Longitude,
					Altitude = altitude,
					Quality = quality,
				};
			}

			// Showing an open info window again redraws it with the new Tag values.
			if (marker.IsInfoWindowShown)
			{
				marker.ShowInfoWindow();
			}
		}

		/// <summary>
		/// Each call appends one point and redraws the whole polyline from the options. When
		/// disabled, all points are dropped, so the trail restarts from scratch once the fix comes
		/// back.
		/// </summary>
		private void UpdatePolyline(LatLng location, bool enabled, ref Polyline? polyline, ref PolylineOptions options)
		{
			if (!enabled)
			{
				foreach (var point in options.Points)
				{
					point.Dispose();
				}
				options.Points.Clear();
				polyline?.Remove();
				polyline = null;
				return;
			}

			// Oldest points are dropped first; with a limit of 1000, adding point 1001 removes
			// point 1 so the count stays at 1000.
			while (options.Points.Count >= MaxPolylineCount)
			{
				options.Points[0].Dispose();
				options.Points.RemoveAt(0);
			}
			options.Points.Add(location);

			if (polyline != null)
			{
				polyline.Remove();
			}
			// The polyline is removed and added again rather than updated, so the options list is
			// the only record of the trail.
			polyline = Map!.AddPolyline(options);
			polyline.ZIndex = 1000;
		}

		/// <summary>
		/// Draws the whole info window from a custom layout, using the marker's Tag values when
		/// present.
		/// </summary>
		public class MyInfoWindowAdapter : Java.Lang.Object, GoogleMap.IInfoWindowAdapter
		{
			public class Values : Java.Lang.Object
			{
				public double Latitude;
				public double Longitude;
				public double Altitude;
				public string Title = "";
				public string Quality = "";
			}

			private readonly LayoutInflater inflater;

			public MyInfoWindowAdapter(LayoutInflater inflater)
			{
				this.inflater = inflater;
			}

			/// <summary>
			/// Never used for content, because GetInfoWindow supplies the whole window; when
			/// GetInfoWindow returns null after an error, the map falls back to its default window.
			/// </summary>
			public View GetInfoContents(Marker marker)
			{
				return null;
			}

			private void SetText(View view, int id, string text)
			{
				var textview = view.FindViewById(id) as TextView;
				textview.Text = text;
			}

			public View GetInfoWindow(Marker marker)
			{
				try
				{
					var view = inflater.Inflate(Resource.Layout.MapInfoWindow, null);

					Values? values = null;
					if (marker.Tag != null && (marker.Tag is Values))
					{
						values = marker.Tag.JavaCast<Values>();
					}
					else
					{
						// Markers without a Values tag show their title, position and snippet,
						// with altitude 0.
						values = new Values()
						{
							Title = marker.Title,
							Latitude = marker.Position.Latitude,
							Longitude = marker.Position.Longitude,
							Altitude = 0,
							Quality = marker.Snippet,
						};
					}

					SetText(view, Resource.Id.tvTitle, values.Title);
					SetText(view, Resource.Id.tvLatitude, values.Latitude.ToString("F8"));
					SetText(view, Resource.Id.tvLongitude, values.Longitude.ToString("F8"));
					SetText(view, Resource.Id.tvAltitude, values.Altitude.ToString("F3") + "m");
					SetText(view, Resource.Id.tvQuality, values.Quality);

					return view;
				}
				catch (Exception ex)
				{
					Log.Message(ex);
					return null;
				}
			}
		}
	}
}
