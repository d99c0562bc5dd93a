/*
 * Supplies the device position from either the platform GPS provider or the fused provider of
 * Google Play services, as chosen by the useFusedLocation setting. Initialize may be called
 * repeatedly: later calls cancel both kinds of updates before making a fresh request with the
 * current setting. OnLocationResult and OnLocationChanged both copy latitude, longitude, altitude
 * and the mock flag into properties, record the local time and raise OnLocationUpdated. NMEA
 * sentences are forwarded unchanged through OnNmeaReceived.
 */
using Android.Content;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using Java.Interop;
using QzDroid.L1sParser;
using System;

using Gms_Location = Android.Gms.Location;

namespace QzDroid.Sensors
{
    /// <summary>
    /// GPSもしくはネットワークプロバイダから測位情報を取得する
    /// </summary>
    public class GpsLocationManager : Gms_Location.LocationCallback, ILocationListener, IOnNmeaMessageListener
    {
        #region 変数

        /// <summary>
        /// LocationManager, FusedLocationProviderClientの初期化コードが実行済みならtrue
        /// </summary>
        private bool IsInitialized = false;

        /// <summary>
        /// FusedLocationProviderClientを使用しているときインスタンスを参照する
        /// </summary>
        private Gms_Location.FusedLocationProviderClient? FusedLocationProviderClient;

        #endregion

        #region プロパティ

        private MainActivity context => MainActivity.Instance!;

        /// <summary>
        /// 最後に確認された時刻。まだ確認されていない場合はDateTime.MinValueを返す
        /// </summary>
        public DateTime RecordTime { get; private set; } = DateTime.MinValue;

        /// <summary>
        /// 位置情報が利用可能ならtrue
        /// </summary>
        public bool IsLocationAvailable { get; set; }

        #endregion

        #region イベント

        /// <summary>
        /// GPSプロバイダからNMEA文を受け取ると発生する
        /// </summary>
        public event EventHandler<string>? OnNmeaReceived;

        /// <summary>
        /// 新しい位置情報を受け取ると発生する
        /// </summary>
        public event EventHandler<Android.Locations.Location>? OnLocationUpdated;

        #endregion

        #region メソッド

        /// <summary>
        /// GPSの取得を開始する
        /// </summary>
        public void Initialize()
        {
            try
            {
                // When RequestLocationAccess returns false, nothing is registered or cancelled.
                if (!context.RequestLocationAccess()) return;

                bool UseFused = MainActivity.Settings.GetBoolean("useFusedLocation", false);
                LocationManager locationManager = (LocationManager)context.GetSystemService(Context.LocationService)!;
                if (!IsInitialized)
                {
                    // The NMEA listener is added once for the life of this object and is not
                    // removed when Initialize runs again.
                    locationManager.AddNmeaListener(this, null);
                    IsInitialized = true;
                }
                else
                {
                    // Both kinds of updates are cancelled before a new request, so switching the
                    // setting leaves only one provider delivering.
                    if (FusedLocationProviderClient != null) FusedLocationProviderClient.RemoveLocationUpdates(this);
                    locationManager.RemoveUpdates(this);
                    IsLocationAvailable = false;
                }

                if (UseFused)
                {
                    // At this point any earlier updates have already been removed. Without Play
                    // services, no location arrives until Initialize is called again.
                    if (!IsGooglePlayServicesInstalled()) return;

                    FusedLocationProviderClient = Gms_Location.LocationServices.GetFusedLocationProviderClient(context);
                    // Requests high-accuracy fused updates about every 5000 ms, accepts them as
                    // often as every 1000 ms, and delivers them on the main looper.
                    var locationRequest = new Gms_Location.LocationRequest()
                        .SetPriority(Gms_Location.LocationRequest.PriorityHighAccuracy)
                        .SetInterval(5000)
                        .SetFastestInterval(1000);
                    FusedLocationProviderClient.RequestLocationUpdates(locationRequest, this, Looper.MainLooper);
                }
                else
                {
                    // A minimum time and distance of 0 asks the GPS provider for every fix.
                    locationManager.RequestLocationUpdates(LocationManager.GpsProvider, 0, 0, this);
                }
            }
            catch (Exception ex)
            {
                CoreDroid.Log.Message(ex);
            }
        }

        /// <summary>
        /// Google Play Servicesがインストールされているか確認する
        /// </summary>
        /// <returns></returns>
        private bool IsGooglePlayServicesInstalled()
        {
            var queryResult = Android.Gms.Common.GoogleApiAvailability.Instance!.IsGooglePlayServicesAvailable(context);
            if (queryResult == Android.Gms.Common.ConnectionResult.Success)
            {
                return true;
            }

            // Only user-resolvable errors write a log line; any other result returns false
            // silently.
            if (Android.Gms.Common.GoogleApiAvailability.Instance!.IsUserResolvableError(queryResult))
            {
                CoreDroid.Log.Message(Android.Gms.Common.GoogleApiAvailability.Instance.GetErrorString(queryResult));
            }

            return false;
        }

        public override void OnLocationAvailability(Gms_Location.LocationAvailability? locationAvailability)
        {
            IsLocationAvailable = locationAvailability!.IsLocationAvailable;
        }

        public override void OnLocationResult(Gms_Location.LocationResult? result)
        {
            try
            {
                // Only the first location in a batch is used, and an empty batch changes nothing.
                if (result!.Locations.Count > 0)
                {
                    var loc = result.Locations[0];
                    Latitude = loc.Latitude;
                    Longitude = loc.Longitude;
                    Altitude = loc.Altitude;
                    IsFromMockProvider = loc.IsFromMockProvider;
                    // IsFusedProvider tells consumers which path produced the current values.
                    IsFusedProvider = true;

                    RecordTime = DateTime.Now;
                    OnLocationUpdated?.Invoke(this, loc);
                }
            }
            catch (Exception ex)
            {
                CoreDroid.Log.Message(ex);
            }
        }

        /// <summary>
        /// 緯度
        /// </summary>
        public double Latitude { get; private set; }

        /// <summary>
        /// 経度
        /// </summary>
        public double Longitude { get; private set; }

        /// <summary>
        /// 海抜
        /// </summary>
        public double Altitude { get; private set; }

        /// <summary>
        /// Location.IsFromMockProviderの値
        /// </summary>
        public bool IsFromMockProvider { get; private set; }

        /// <summary>
        /// Fusedプロバイダより受け取っていたらtrue
        /// </summary>
        public bool IsFusedProvider { get; private set; }

        public void OnNmeaMessage(string message, long timestamp)
        {
            OnNmeaReceived?.Invoke(this, message);
        }

        public void OnProviderDisabled(string provider)
        {
            IsLocationAvailable = false;
        }

        public void OnProviderEnabled(string provider)
        {
            IsLocationAvailable = true;
        }

        /// <summary>
        /// Status changes are ignored; availability comes only from the enable, disable and fix
        /// callbacks.
        /// </summary>
        public void OnStatusChanged(string? provider, [GeneratedEnumAttribute] Availability status, Bundle? extras)
        {
            
        }

        public void OnLocationChanged(Android.Locations.Location location)
        {
            try
            {
                Latitude = location.Latitude;
                Longitude = location.Longitude;
                Altitude = location.Altitude;
                IsFromMockProvider = location.IsFromMockProvider;
                // A platform fix marks location as available. On the fused path this flag is set
                // only by OnLocationAvailability.
                IsLocationAvailable = true;
                IsFusedProvider = false;

                RecordTime = DateTime.Now;
                OnLocationUpdated?.Invoke(this, location);
            }
            catch (Exception ex)
            {
                CoreDroid.Log.Message(ex);
            }
        }
        #endregion
    }
}
