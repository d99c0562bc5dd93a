// Stand-in of Android.Locations (location manager with gps/network and test providers, NMEA, Location, Geocoder) and of Play Services location and availability.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Host;
using Android.OS;

namespace Android.Hardware
{
	public enum SensorStatus
	{
		AccuracyMedium = 2,
	}
}

namespace Android.Locations
{
	public enum Availability
	{
		OutOfService = 0,
		TemporarilyUnavailable = 1,
		Available = 2,
	}

	public enum Power
	{
		Medium = 2,
	}

	public interface ILocationListener
	{
		void OnLocationChanged(Location location);
		void OnProviderDisabled(string provider);
		void OnProviderEnabled(string provider);
		void OnStatusChanged(string provider, Availability status, Bundle extras);
	}

	public interface IOnNmeaMessageListener
	{
		void OnNmeaMessage(string message, long timestamp);
	}

	public class Location : Java.Lang.Object
	{
		float accuracy;
		float bearing;
		double altitude;

		public Location(string provider) { Provider = provider; }

		public Location(Location l)
		{
			Provider = l.Provider;
			Latitude = l.Latitude;
			Longitude = l.Longitude;
			altitude = l.altitude;
			HasAltitude = l.HasAltitude;
			accuracy = l.accuracy;
			HasAccuracy = l.HasAccuracy;
			bearing = l.bearing;
			HasBearing = l.HasBearing;
			BearingAccuracyDegrees = l.BearingAccuracyDegrees;
			Speed = l.Speed;
			Time = l.Time;
			ElapsedRealtimeNanos = l.ElapsedRealtimeNanos;
			IsFromMockProvider = l.IsFromMockProvider;
		}

		public string Provider { get; set; }
		public double Latitude { get; set; }
		public double Longitude { get; set; }
		public bool HasAltitude { get; private set; }
		public bool HasAccuracy { get; private set; }
		public bool HasBearing { get; private set; }
		public float BearingAccuracyDegrees { get; set; }
		public float Speed { get; set; }
		public long Time { get; set; }
		public long ElapsedRealtimeNanos { get; set; }
		public bool IsFromMockProvider { get; internal set; }

		public double Altitude
		{
			get => altitude;
			set
			{
				altitude = value;
				HasAltitude = true;
			}
		}

		public float Accuracy
		{
			get => accuracy;
			set
			{
				accuracy = value;
				HasAccuracy = true;
			}
		}

		public float Bearing
		{
			get => bearing;
			set
			{
				bearing = (float)((value % 360.0 + 360.0) % 360.0);
				HasBearing = true;
			}
		}

		/// <summary>What a provider must carry before it may report the location.</summary>
		internal bool IsComplete => Provider != null && HasAccuracy && Time != 0 && ElapsedRealtimeNanos != 0;

		/// <summary>
		/// Geodesic distance on the WGS84 ellipsoid by Vincenty's inverse formula, in metres in results[0].
		/// </summary>
		public static void DistanceBetween(double startLatitude, double startLongitude, double endLatitude, double endLongitude, float[] results)
		{
			if (results == null || results.Length < 1)
			{
				throw new Java.Lang.IllegalArgumentException("results is null or has length < 1");
			}
			const int MaxIterations = 20;
			const double a = 6378137.0;
			const double b = 6356752.3142;
			const double f = (a - b) / a;
			const double aSqMinusBSqOverBSq = (a * a - b * b) / (b * b);

			double lat1 = startLatitude * Math.PI / 180.0;
			double lat2 = endLatitude * Math.PI / 180.0;
			double L = (endLongitude - startLongitude) * Math.PI / 180.0;
			double U1 = Math.Atan((1.0 - f) * Math.Tan(lat1));
			double U2 = Math.Atan((1.0 - f) * Math.Tan(lat2));
			double cosU1 = Math.Cos(U1), sinU1 = Math.Sin(U1);
			double cosU2 = Math.Cos(U2), sinU2 = Math.Sin(U2);
			double cosU1cosU2 = cosU1 * cosU2;
			double sinU1sinU2 = sinU1 * sinU2;

			double A = 0, sigma = 0, deltaSigma = 0;
			double lambda = L;
			for (int i = 0; i < MaxIterations; i++)
			{
				double lambdaOrig = lambda;
				double cosLambda = Math.Cos(lambda);
				double sinLambda = Math.Sin(lambda);
				double t1 = cosU2 * sinLambda;
				double t2 = cosU1 * sinU2 - sinU1 * cosU2 * cosLambda;
				double sinSigma = Math.Sqrt(t1 * t1 + t2 * t2);
				double cosSigma = sinU1sinU2 + cosU1cosU2 * cosLambda;
				sigma = Math.Atan2(sinSigma, cosSigma);
				double sinAlpha = sinSigma == 0 ? 0.0 : cosU1cosU2 * sinLambda / sinSigma;
				double cosSqAlpha = 1.0 - sinAlpha * sinAlpha;
				double cos2SM = cosSqAlpha == 0 ? 0.0 : cosSigma - 2.0 * sinU1sinU2 / cosSqAlpha;
				double uSquared = cosSqAlpha * aSqMinusBSqOverBSq;
				A = 1 + uSquared / 16384.0 * (4096.0 + uSquared * (-768 + uSquared * (320.0 - 175.0 * uSquared)));
				double B = uSquared / 1024.0 * (256.0 + uSquared * (-128.0 + uSquared * (74.0 - 47.0 * uSquared)));
				double C = f / 16.0 * cosSqAlpha * (4.0 + f * (4.0 - 3.0 * cosSqAlpha));
				double cos2SMSq = cos2SM * cos2SM;
				deltaSigma = B * sinSigma * (cos2SM + B / 4.0 * (cosSigma * (-1.0 + 2.0 * cos2SMSq) - B / 6.0 * cos2SM * (-3.0 + 4.0 * sinSigma * sinSigma) * (-3.0 + 4.0 * cos2SMSq)));
				lambda = L + (1.0 - C) * f * sinAlpha * (sigma + C * sinSigma * (cos2SM + C * cosSigma * (-1.0 + 2.0 * cos2SM * cos2SM)));
				if (lambda == 0 || Math.Abs((lambda - lambdaOrig) / lambda) < 1.0e-12)
				{
					break;
				}
			}

			results[0] = (float)(b * A * (sigma - deltaSigma));
		}

		public override string ToString() => "Location[" + Provider + " " + Latitude.ToString("F6") + "," + Longitude.ToString("F6")
			+ (HasAccuracy ? " hAcc=" + Accuracy : "") + (HasAltitude ? " alt=" + Altitude : "") + (HasBearing ? " bear=" + Bearing : "")
			+ (IsFromMockProvider ? " mock" : "") + "]";
	}

	/// <summary>A test provider added by AddTestProvider; while it exists it replaces the real provider of its name.</summary>
	sealed class TestProvider
	{
		public bool Enabled { get; set; }

		/// <summary>The last location set by SetTestProviderLocation (as reported, marked mock), or null.</summary>
		public Location LastLocation { get; set; }
	}

	/// <summary>
	/// The location manager of the device: the real "gps" provider (fed by the launcher through FeedGps/FeedNmea)
	/// and "network" provider (no fix of its own here), and test providers. Listeners get their calls on their looper.
	/// </summary>
	public class LocationManager : Java.Lang.Object
	{
		public const string GpsProvider = "gps";
		public const string NetworkProvider = "network";

		const string FineLocation = "android.permission.ACCESS_FINE_LOCATION";
		static readonly string[] realProviders = { GpsProvider, NetworkProvider };

		sealed class Registration
		{
			public string Provider;
			public ILocationListener Listener;
			public Handler Handler;
		}

		readonly object gate = new object();
		readonly List<Registration> registrations = new List<Registration>();
		readonly List<(IOnNmeaMessageListener listener, Handler handler)> nmeaListeners = new List<(IOnNmeaMessageListener, Handler)>();
		readonly Dictionary<string, Location> lastReal = new Dictionary<string, Location>();
		readonly Dictionary<string, TestProvider> testProviders = new Dictionary<string, TestProvider>();

		bool Exists(string provider) => realProviders.Contains(provider) || testProviders.ContainsKey(provider);
		bool EnabledLocked(string provider) => testProviders.TryGetValue(provider, out var t) ? t.Enabled : realProviders.Contains(provider);

		static void CheckPermission(string provider)
		{
			// This stub requires ACCESS_FINE_LOCATION for every provider, whereas Android accepts
			// ACCESS_COARSE_LOCATION for the network provider.
			if (!AndroidHost.IsGranted(FineLocation))
			{
				throw new Java.Lang.SecurityException("\"" + provider + "\" location provider requires ACCESS_FINE_LOCATION permission.");
			}
		}

		TestProvider GetTestProviderLocked(string provider)
		{
			return testProviders.TryGetValue(provider ?? "", out var t) ? t : throw new Java.Lang.IllegalArgumentException("Provider \"" + provider + "\" unknown");
		}

		public Location GetLastKnownLocation(string provider)
		{
			CheckPermission(provider);
			lock (gate)
			{
				if (!EnabledLocked(provider)) return null;
				var last = testProviders.TryGetValue(provider, out var t) ? t.LastLocation : lastReal.GetValueOrDefault(provider);
				return last == null ? null : new Location(last);
			}
		}

		public void RequestLocationUpdates(string provider, long minTime, float minDistance, ILocationListener listener)
			=> RequestLocationUpdates(provider, minTime, minDistance, listener, Looper.MyLooper() ?? Looper.MainLooper);

		/// <summary>
		/// minTime and minDistance are ignored, so every fed or test location reaches each listener
		/// of the provider, whereas Android throttles updates by both values.
		/// </summary>
		public void RequestLocationUpdates(string provider, long minTime, float minDistance, ILocationListener listener, Looper looper)
		{
			if (listener == null) throw new Java.Lang.IllegalArgumentException("invalid null listener");
			CheckPermission(provider);
			var registration = new Registration { Provider = provider, Listener = listener, Handler = new Handler(looper ?? Looper.MainLooper) };
			bool enabled;
			lock (gate)
			{
				if (!Exists(provider)) throw new Java.Lang.IllegalArgumentException("provider doesn't exist: " + provider);
				registrations.RemoveAll(r => r.Listener == listener && r.Provider == provider);
				registrations.Add(registration);
				enabled = EnabledLocked(provider);
			}
			if (!enabled) Post(registration, () => listener.OnProviderDisabled(provider));
		}

		public void RemoveUpdates(ILocationListener listener)
		{
			lock (gate) registrations.RemoveAll(r => r.Listener == listener);
		}

		public bool AddNmeaListener(IOnNmeaMessageListener listener, Handler handler)
		{
			CheckPermission(GpsProvider);
			lock (gate)
			{
				if (nmeaListeners.Any(n => n.listener == listener)) return true;
				nmeaListeners.Add((listener, handler ?? new Handler(Looper.MyLooper() ?? Looper.MainLooper)));
			}
			return true;
		}

		/// <summary>
		/// This stub ignores every capability argument and never checks that the app is the chosen
		/// mock location app, whereas Android throws SecurityException in that case.
		/// </summary>
		public void AddTestProvider(string name, bool requiresNetwork, bool requiresSatellite, bool requiresCell, bool hasMonetaryCost,
			bool supportsAltitude, bool supportsSpeed, bool supportsBearing, Power powerRequirement, Hardware.SensorStatus accuracy)
		{
			if (name == null) throw new Java.Lang.IllegalArgumentException("invalid null provider");
			ChangeProviders(name, () => testProviders[name] = new TestProvider());
		}

		public void SetTestProviderEnabled(string provider, bool enabled)
		{
			ChangeProviders(provider, () => GetTestProviderLocked(provider).Enabled = enabled);
		}

		public void RemoveTestProvider(string provider)
		{
			ChangeProviders(provider, () =>
			{
				GetTestProviderLocked(provider);
				testProviders.Remove(provider);
			});
		}

		public void SetTestProviderLocation(string provider, Location location)
		{
			if (location == null || !location.IsComplete)
			{
				throw new Java.Lang.IllegalArgumentException("Incomplete location object, missing timestamp or accuracy? " + location);
			}
			var reported = new Location(location) { IsFromMockProvider = true };
			lock (gate)
			{
				var test = GetTestProviderLocked(provider);
				test.LastLocation = reported;
				if (!test.Enabled) return;
			}
			Deliver(provider, reported);
		}

		/// <summary>Launcher: the phone's GPS receiver gets a fix. Not delivered while a "gps" test provider exists.</summary>
		public void FeedGps(double latitude, double longitude, double altitude, float accuracy = 5f)
		{
			var location = new Location(GpsProvider)
			{
				Latitude = latitude,
				Longitude = longitude,
				Altitude = altitude,
				Accuracy = accuracy,
				Time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
				ElapsedRealtimeNanos = SystemClock.ElapsedRealtimeNanos(),
			};
			lock (gate)
			{
				lastReal[GpsProvider] = location;
				if (testProviders.ContainsKey(GpsProvider)) return;
			}
			Deliver(GpsProvider, location);
		}

		/// <summary>Launcher: the phone's GPS receiver outputs an NMEA sentence.</summary>
		public void FeedNmea(string sentence)
		{
			long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			List<(IOnNmeaMessageListener listener, Handler handler)> targets;
			lock (gate) targets = nmeaListeners.ToList();
			foreach (var target in targets)
			{
				target.handler.Post(() =>
				{
					bool registered;
					lock (gate) registered = nmeaListeners.Contains(target);
					if (registered) target.listener.OnNmeaMessage(sentence, timestamp);
				});
			}
		}

		void Deliver(string provider, Location location)
		{
			List<Registration> targets;
			lock (gate) targets = registrations.Where(r => r.Provider == provider).ToList();
			foreach (var r in targets)
			{
				Post(r, () => r.Listener.OnLocationChanged(new Location(location)));
			}
		}

		/// <summary>Runs a change of the providers and tells the listeners of <paramref name="provider"/> if it got enabled or disabled.</summary>
		void ChangeProviders(string provider, Action change)
		{
			bool before, after;
			List<Registration> targets;
			lock (gate)
			{
				before = EnabledLocked(provider);
				change();
				after = EnabledLocked(provider);
				targets = registrations.Where(r => r.Provider == provider).ToList();
			}
			if (before == after) return;
			foreach (var r in targets)
			{
				Post(r, () =>
				{
					if (after) r.Listener.OnProviderEnabled(provider);
					else r.Listener.OnProviderDisabled(provider);
				});
			}
		}

		/// <summary>Runs a call on the registration's looper if the listener is still registered then.</summary>
		void Post(Registration registration, Action call)
		{
			registration.Handler.Post(() =>
			{
				bool registered;
				lock (gate) registered = registrations.Contains(registration);
				if (registered) call();
			});
		}
	}

	public class Address : Java.Lang.Object
	{
		public Address(Java.Util.Locale locale) { Locale = locale; }

		public Java.Util.Locale Locale { get; }
		public double Latitude { get; set; }
		public double Longitude { get; set; }
	}

	/// <summary>The stand-in device has no geocoder service, so lookups fail as they do on such a device.</summary>
	public sealed class Geocoder : Java.Lang.Object
	{
		public Geocoder(Context context, Java.Util.Locale locale) { }

		public IList<Address> GetFromLocationName(string locationName, int maxResults)
		{
			if (locationName == null) throw new Java.Lang.IllegalArgumentException("locationName == null");
			throw new Java.IO.IOException("Service not Available");
		}
	}
}

namespace Android.Gms.Common
{
	public static class ConnectionResult
	{
		public const int Success = 0;
		public const int ServiceMissing = 1;
		public const int ServiceVersionUpdateRequired = 2;
		public const int ServiceDisabled = 3;
		public const int ServiceInvalid = 9;
	}

	public class GoogleApiAvailability : Java.Lang.Object
	{
		public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

		/// <summary>The stand-in device has Play Services installed and up to date.</summary>
		public int IsGooglePlayServicesAvailable(Context context) => ConnectionResult.Success;

		public bool IsUserResolvableError(int errorCode) => errorCode is ConnectionResult.ServiceMissing or ConnectionResult.ServiceVersionUpdateRequired
			or ConnectionResult.ServiceDisabled or ConnectionResult.ServiceInvalid;

		public string GetErrorString(int errorCode) => errorCode switch
		{
			ConnectionResult.Success => "SUCCESS",
			ConnectionResult.ServiceMissing => "SERVICE_MISSING",
			ConnectionResult.ServiceVersionUpdateRequired => "SERVICE_VERSION_UPDATE_REQUIRED",
			ConnectionResult.ServiceDisabled => "SERVICE_DISABLED",
			ConnectionResult.ServiceInvalid => "SERVICE_INVALID",
			_ => "UNKNOWN_ERROR_CODE(" + errorCode + ")",
		};
	}
}

namespace Android.Gms.Location
{
	using Android.Locations;

	public class LocationRequest : Java.Lang.Object
	{
		public const int PriorityHighAccuracy = 100;
		public const int PriorityBalancedPowerAccuracy = 102;
		public const int PriorityLowPower = 104;
		public const int PriorityNoPower = 105;

		public int Priority { get; private set; } = PriorityBalancedPowerAccuracy;
		public long Interval { get; private set; } = 3600000;
		public long FastestInterval { get; private set; } = 600000;

		public LocationRequest SetPriority(int priority)
		{
			Priority = priority;
			return this;
		}

		/// <summary>
		/// This stub checks no bound, whereas Play Services throws IllegalArgumentException for a
		/// negative interval.
		/// </summary>
		public LocationRequest SetInterval(long millis)
		{
			Interval = millis;
			return this;
		}

		public LocationRequest SetFastestInterval(long millis)
		{
			FastestInterval = millis;
			return this;
		}
	}

	public sealed class LocationResult : Java.Lang.Object
	{
		LocationResult(IList<Location> locations) { Locations = locations; }

		public IList<Location> Locations { get; }

		public static LocationResult Create(IList<Location> locations) => new LocationResult(locations);
	}

	public sealed class LocationAvailability : Java.Lang.Object
	{
		internal LocationAvailability(bool available) { IsLocationAvailable = available; }

		public bool IsLocationAvailable { get; }
	}

	public class LocationCallback : Java.Lang.Object
	{
		public virtual void OnLocationResult(LocationResult result) { }
		public virtual void OnLocationAvailability(LocationAvailability locationAvailability) { }
	}

	public static class LocationServices
	{
		public static FusedLocationProviderClient GetFusedLocationProviderClient(Context context) => new FusedLocationProviderClient(context);
	}

	/// <summary>
	/// The fused provider: fed by the gps and network providers of the LocationManager (test providers included),
	/// it passes their locations to each callback as a LocationResult, no sooner than the request's fastest interval,
	/// and tells the callback whenever the availability changes.
	/// </summary>
	public class FusedLocationProviderClient : Java.Lang.Object
	{
		static readonly Dictionary<LocationCallback, Relay> relays = new Dictionary<LocationCallback, Relay>();
		readonly LocationManager manager;

		internal FusedLocationProviderClient(Context context)
		{
			manager = (LocationManager)context.GetSystemService(Context.LocationService);
		}

		/// <summary>
		/// This stub returns nothing from this method or from RemoveLocationUpdates, whereas Play
		/// Services returns a Task for each call.
		/// </summary>
		public void RequestLocationUpdates(LocationRequest request, LocationCallback callback, Looper looper)
		{
			RemoveLocationUpdates(callback);
			var relay = new Relay(manager, request, callback, new Handler(looper ?? Looper.MyLooper() ?? Looper.MainLooper));
			lock (relays) relays[callback] = relay;
			relay.Start();
		}

		public void RemoveLocationUpdates(LocationCallback callback)
		{
			Relay relay;
			lock (relays)
			{
				if (!relays.Remove(callback, out relay)) return;
			}
			manager.RemoveUpdates(relay);
		}

		static bool IsActive(Relay relay)
		{
			lock (relays) return relays.ContainsValue(relay);
		}

		/// <summary>Listens to the platform providers on the main looper and forwards to one callback on its handler.</summary>
		sealed class Relay : Java.Lang.Object, ILocationListener
		{
			static readonly string[] sources = { LocationManager.GpsProvider, LocationManager.NetworkProvider };

			readonly LocationManager manager;
			readonly LocationRequest request;
			readonly LocationCallback callback;
			readonly Handler handler;
			long lastDelivery = long.MinValue;
			bool? available;

			public Relay(LocationManager manager, LocationRequest request, LocationCallback callback, Handler handler)
			{
				this.manager = manager;
				this.request = request;
				this.callback = callback;
				this.handler = handler;
			}

			public void Start()
			{
				foreach (var provider in sources)
				{
					// request.Interval is passed down as minTime, which this stub's manager
					// ignores, and request.Priority is never read. Updates therefore arrive as
					// often as fixes come, thinned only by FastestInterval, whereas Play Services
					// paces them by the interval and picks its sources by priority.
					manager.RequestLocationUpdates(provider, request.Interval, 0, this, Looper.MainLooper);
				}
				new Handler(Looper.MainLooper).Post(UpdateAvailability);
			}

			void ToCallback(Action call) => handler.Post(() =>
			{
				if (IsActive(this)) call();
			});

			void UpdateAvailability()
			{
				bool now = sources.Any(p => manager.GetLastKnownLocation(p) != null);
				if (available == now) return;
				available = now;
				ToCallback(() => callback.OnLocationAvailability(new LocationAvailability(now)));
			}

			public void OnLocationChanged(Location location)
			{
				if (!IsActive(this)) return;
				UpdateAvailability();
				long now = SystemClock.ElapsedRealtime();
				if (lastDelivery != long.MinValue && now - lastDelivery < request.FastestInterval) return;
				lastDelivery = now;
				var fused = new Location(location) { Provider = "fused" };
				ToCallback(() => callback.OnLocationResult(LocationResult.Create(new List<Location> { fused })));
			}

			public void OnProviderDisabled(string provider) => UpdateAvailability();
			public void OnProviderEnabled(string provider) => UpdateAvailability();
			public void OnStatusChanged(string provider, Availability status, Bundle extras) { }
		}
	}
}
