/*
 * Controls QzNeoClientService and receives its broadcasts. StartService always stops the service
 * and clears mock providers, then optionally starts a new connection whose address is kept under
 * keyLastAddress for AutoConnect and ToggleConnect. After StartReceiver registers this receiver,
 * OnReceive forwards NMEA and UBX payloads as events and shows messages and status in
 * MainActivity. Location broadcasts go to ParseLocationValues, which copies extras into
 * LocationInfo by property name and timestamps each key. CheckUnupdatedLocationListItem later
 * nulls stale keys, and both paths raise the grouped update events.
 */
#nullable enable
using Android.Content;
using QzDroid.L1sParser;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace QzDroid.Sensors
{
    public class QzNeoLocationManager : BroadcastReceiver
    {
        #region 変数

        /// <summary>
        /// ブロードキャストを開始済みならtrue
        /// </summary>
        private bool IsRegisteredServiceReceiver = false;

        /// <summary>
        /// 前回サーバーへ接続した時のアドレス
        /// </summary>
        public const string keyLastAddress = "LastQzNeoAddress";
        #endregion

        #region イベント

        /// <summary>
        /// サービスからNMEAを受け取ると発生する
        /// </summary>
        public event EventHandler<string>? NmeaReceived;

        /// <summary>
        /// サービスからメッセージを受け取ると発生する
        /// </summary>
        public event EventHandler<string>? MessageReceived;

        /// <summary>
        /// サービスからUBXデータを受け取ると発生する
        /// </summary>
        public event EventHandler<byte[]>? UbxReceived;

        /// <summary>
        /// サービスから測位情報を受け取ると発生する
        /// </summary>
        public event EventHandler? LocationUpdated;

        /// <summary>
        /// サービスから測位品質情報を受け取ると発生する
        /// </summary>
        public event EventHandler? QualityDetailUpdated;

        /// <summary>
        /// サービスから時情報を受け取ると発生する
        /// </summary>
        public event EventHandler? DateTimeUpdated;

        #endregion

        #region プロパティ
        private MainActivity context => MainActivity.Instance!;

        /// <summary>
        /// サービスにより計算された測位情報
        /// </summary>
        public readonly QzNeoLocationInfo LocationInfo = new();

        /// <summary>
        /// 各測位情報項目の最終更新時刻(TickCount)を管理するディクショナリ
        /// </summary>
        public Dictionary<string,int>LocationInfoItemUpdatedTime = new();

        /// <summary>
        /// サービスが受け取ったL1Sバイナリを処理するクラス
        /// </summary>
        public readonly L1sMessageManager L1sInfo = new();

        /// <summary>
        /// 各測位情報項目の更新を報告した時の測位情報をまとめて更新通知するトリガーワードのリスト
        /// </summary>
        private readonly string[] LocationTrigger;

        /// <summary>
        /// 各測位品質情報項目の更新を報告した時の測位品質情報をまとめて更新通知するトリガーワードのリスト
        /// </summary>
        private readonly string[] QualityDetailTrigger;

        /// <summary>
        /// 各時刻情報項目の更新を報告した時の時刻品質情報をまとめて更新通知するトリガーワードのリスト
        /// </summary>
        private readonly string[] DateTimeTrigger;

        #endregion

        #region メソッド

        /// <summary>
        /// nameof makes each trigger entry equal a property name. ParseLocationValues relies on
        /// this, because it matches intent extra keys against the same names.
        /// </summary>
        public QzNeoLocationManager() : base()
        {
            LocationTrigger = new string[]
            {
                nameof(QzNeoLocationInfo.Latitude),
                nameof(QzNeoLocationInfo.Longitude),
                nameof(QzNeoLocationInfo.Altitude),
                nameof(QzNeoLocationInfo.Quality),
            };

            QualityDetailTrigger = new string[]
            {
                nameof(QzNeoLocationInfo.NumberOfSatellite),
                nameof(QzNeoLocationInfo.Pdop),
                nameof(QzNeoLocationInfo.Hdop),
                nameof(QzNeoLocationInfo.Vdop),
            };

            DateTimeTrigger = new string[]
            {
                nameof(QzNeoLocationInfo.CurrentDateTime),
            };
        }

        /// <summary>
        /// データ受信を開始する
        /// </summary>
        public void StartReceiver()
        {
            // Unregistering first means repeated calls never register this receiver twice.
            StopReceiver();
            IntentFilter filter = new();
            filter.AddAction("SendNmea");
            filter.AddAction("SendLocation");
            filter.AddAction("SendMessage");
            filter.AddAction("SendStatusMessage");
            filter.AddAction("SendUbx");
            // The action names registered here must match the cases in OnReceive.
            context.RegisterReceiver(this, filter);
            IsRegisteredServiceReceiver = true;
        }

        /// <summary>
        /// データ受信を終了する
        /// </summary>
        public void StopReceiver()
        {
            if (!IsRegisteredServiceReceiver) return;

            context.UnregisterReceiver(this);
            IsRegisteredServiceReceiver = false;
        }

        /// <summary>
        /// サービスが実行中のときtrue
        /// </summary>
        public bool IsServiceRunning => CoreDroid.Tools.IsServiceRunning(context.BaseContext!, typeof(QzNeoClientService));

        /// <summary>
        /// サービスを開始する
        /// </summary>
        /// <param name="ConnectionString">接続先文字列。nullを指定すると、サービスを終了する</param>
        /// <param name="UseMockLocation">モックロケーションを利用するときに使用する</param>
        public void StartService(string? ConnectionString = null, bool UseMockLocation = false)
        {
            Intent serviceintent = new(context, typeof(QzNeoClientService));

            context.ShowConnectStatus(Resource.String.Offline);

            // The service is stopped and mock providers removed on every call, so StartService()
            // with no address acts as a disconnect. ToggleConnect relies on this.
            context.StopService(serviceintent);
            DisableMockLocation();
            
            if(ConnectionString == null) return;

            // The address is saved before the mock permission check, so it is remembered even if
            // that permission is refused.
            MainActivity.Settings.SetString(keyLastAddress, ConnectionString);

            // If mock access is requested but RequestMockLocationAccess returns false, the service
            // stays stopped.
            if (UseMockLocation && (!context.RequestMockLocationAccess())) return;

            serviceintent.SetAction("StartConnection");
            serviceintent.PutExtra("ConnectionStrings", ConnectionString);
            serviceintent.PutExtra("UseMock", UseMockLocation);
            context.StartService(serviceintent);

        }

        /// <summary>
        /// 自動接続する
        /// </summary>
        public void AutoConnect()
        {
            // The autoConnectQzNeo setting defaults to true, so a stored address is used unless
            // the user turned auto-connect off.
            string? address = MainActivity.Settings.GetString(keyLastAddress, null);
            bool IsAutoConnect = MainActivity.Settings.GetBoolean("autoConnectQzNeo", true);

            // すでにサービスが動作しているならステータスを問い合わせ
            if (IsServiceRunning)
            {
                // A running service is only asked to re-send its status through InquireStatus. No
                // new connection is made.
                Intent inquireintent = new(context, typeof(QzNeoClientService));
                inquireintent.SetAction("InquireStatus");
                context.StartService(inquireintent);
                return;
            }

            if(IsAutoConnect && (address != null))
            {
                StartService(address);
            }
        }

        /// <summary>
        /// 接続状態を切り替える
        /// </summary>
        public void ToggleConnect()
        {
            if (IsServiceRunning)
            {
                StartService();
            }
            else
            {
                string? address = MainActivity.Settings.GetString(keyLastAddress, null);
                if (address == null) return;

                StartService(address);
            }
        }

        /// <summary>
        /// モックロケーションを削除する
        /// </summary>
        private void DisableMockLocation()
        {
            Android.Locations.LocationManager lm = (Android.Locations.LocationManager)context.GetSystemService(Context.LocationService)!;

#pragma warning disable CA1416 // プラットフォームの互換性を検証
            foreach (string provider in new[] { Android.Locations.LocationManager.GpsProvider, Android.Locations.LocationManager.NetworkProvider })
            {
                try
                {
                    // Exceptions are swallowed per provider, so a failure on one provider does not
                    // stop removal of the other.
                    lm.RemoveTestProvider(provider);
                }
                catch(Exception) { }
            } 
#pragma warning restore CA1416 // プラットフォームの互換性を検証
        }

        public override void OnReceive(Context? context, Intent? intent)
        {
            try
            {
                string? msg;

                switch (intent!.Action)
                {
                    case "SendNmea":
                        NmeaReceived?.Invoke(this, intent.GetStringExtra("nmea")!);
                        break;

                    case "SendUbx":
                        UbxReceived?.Invoke(this, intent.GetByteArrayExtra("ubx")!);
                        break;

                    case "SendLocation":
                        // Location broadcasts also start the animation and hide the commercial
                        // layout in MainActivity.
                        ParseLocationValues(intent);
                        MainActivity.Instance!.animeFab.Start();
                        MainActivity.Instance!.layoutCommercial.Visibility = Android.Views.ViewStates.Gone;
                        break;

                    case "SendMessage":
                        msg = intent.GetStringExtra("message")!;
                        MainActivity.Instance!.ShowConnectMessage(msg);
                        MessageReceived?.Invoke(this, msg);
                        break;

                    case "SendStatusMessage":
                        // A broadcast without a status extra shows the Offline string.
                        int resId = intent.GetIntExtra("status", Resource.String.Offline);
                        MainActivity.Instance!.ShowConnectStatus(resId);
                        break;
                }
            }
            catch (Exception ex)
            {
                CoreDroid.Log.Message(ex);
            }
        }

        /// <summary>
        /// サービスから取得した測位情報を解析してプロパティへ格納する
        /// </summary>
        /// <param name="intent"></param>
        private void ParseLocationValues(Intent intent)
        {
            var properties = LocationInfo.GetType().GetProperties();
            int NumberOfLocationUpdated = 0;
            int NumberOfQualityDetailUpdated = 0;
            int NumberOfDateTimeUpdated = 0;

            foreach (string key in intent.Extras!.KeySet()!)
            {
                var val = intent.Extras.Get(key);
                // Null extras are skipped entirely: they are neither counted nor timestamped.
                if (val == null) continue;

                // A key is counted as soon as it is in a trigger list, before any property is
                // matched. Extras Latitude, Longitude and Hdop raise LocationUpdated once and
                // QualityDetailUpdated once, but not DateTimeUpdated.
                if (IsContainsKey(LocationTrigger, key)) NumberOfLocationUpdated++;
                if (IsContainsKey(QualityDetailTrigger, key)) NumberOfQualityDetailUpdated++;
                if (IsContainsKey(DateTimeTrigger, key)) NumberOfDateTimeUpdated++;

                for (int i = 0; i < properties.Length; i++)
                {
                    if (properties[i].Name != key) continue;

                    PropertyInfo pi = properties[i];
                    // The value is converted by the property's type, and DateTime? values arrive
                    // as ticks and are read as UTC. A property of any other type is left unchanged
                    // but still gets a timestamp below.
                    if (pi.PropertyType == typeof(string)) pi.SetValue(LocationInfo, (string)val);
                    else if (pi.PropertyType == typeof(double?)) pi.SetValue(LocationInfo, (double)val);
                    else if (pi.PropertyType == typeof(int?)) pi.SetValue(LocationInfo, (int)val);
                    else if (pi.PropertyType == typeof(long?)) pi.SetValue(LocationInfo, (long)val);
                    else if (pi.PropertyType == typeof(DateTime?)) pi.SetValue(LocationInfo, new DateTime((long)val, DateTimeKind.Utc));
                    
                    // Environment.TickCount is in milliseconds. CheckUnupdatedLocationListItem
                    // compares against these values.
                    LocationInfoItemUpdatedTime[key] = Environment.TickCount;
                    break;
                }
            }

            // The underscore-prefixed extras are written on every broadcast and become null when
            // absent. A missing _record_datetime gives 0 ticks, which is DateTime.MinValue.
            LocationInfo.ID = intent.GetStringExtra(@"_id");
            LocationInfo.Name = intent.GetStringExtra(@"_name");
            LocationInfo.Version = intent.GetStringExtra(@"_ver");
            LocationInfo.RecordDateTime = new DateTime(intent.GetLongExtra(@"_record_datetime", 0), DateTimeKind.Utc);

            // Each group event fires at most once per broadcast, however many of its keys arrived.
            if (NumberOfLocationUpdated > 0) LocationUpdated?.Invoke(this, new EventArgs());
            if (NumberOfQualityDetailUpdated > 0) QualityDetailUpdated?.Invoke(this, new EventArgs());
            if (NumberOfDateTimeUpdated > 0) DateTimeUpdated?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// 文字列配列が指定した文字列を含んでいたときtrueを返す
        /// </summary>
        /// <param name="list"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        private bool IsContainsKey(string[] list, string key)
        {
            foreach (string s in list)
            {
                if (key == s) return true;
            }

            return false;
        }

        /// <summary>
        /// 設定した時間経過しても新規情報を受け取っていない測位情報項目を削除する
        /// </summary>
        /// <param name="deleteMilisec"></param>
        public void CheckUnupdatedLocationListItem(int deleteMilisec)
        {
            int NumberOfLocationUpdated = 0;
            int NumberOfQualityDetailUpdated = 0;
            int NumberOfDateTimeUpdated = 0;

            // Example: with a TickCount of 100000 and deleteMilisec 5000, every key last updated
            // before tick 95000 is removed.
            int deleteBeforeTickCount = Environment.TickCount - deleteMilisec;
            var properties = LocationInfo.GetType().GetProperties();

            // The keys are copied first, because removing from a Dictionary while enumerating its
            // Keys throws.
            foreach (string key in new List<string>(LocationInfoItemUpdatedTime.Keys))
            {
                if(LocationInfoItemUpdatedTime[key] < deleteBeforeTickCount)
                {
                    LocationInfoItemUpdatedTime.Remove(key);
                    foreach(PropertyInfo prop in properties)
                    {
                        if (prop.Name != key) continue;
                        // The stale property is set to null. Unlike in ParseLocationValues, the
                        // key counts toward an event only when a property with that name exists.
                        prop.SetValue(LocationInfo, null);

                        if (IsContainsKey(LocationTrigger, key)) NumberOfLocationUpdated++;
                        if (IsContainsKey(QualityDetailTrigger, key)) NumberOfQualityDetailUpdated++;
                        if (IsContainsKey(DateTimeTrigger, key)) NumberOfDateTimeUpdated++;

                        break;
                    }
                }
            }

            if (NumberOfLocationUpdated > 0) LocationUpdated?.Invoke(this, new EventArgs());
            if (NumberOfQualityDetailUpdated > 0) QualityDetailUpdated?.Invoke(this, new EventArgs());
            if (NumberOfDateTimeUpdated > 0) DateTimeUpdated?.Invoke(this, new EventArgs());
        }
        #endregion
    }
}
