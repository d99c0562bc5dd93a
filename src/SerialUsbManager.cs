/*
 * Finds attached USB serial receivers, asks the user for access, opens one at fixed line settings
 * and reads from it, and also acts as a broadcast receiver for permission answers and detach
 * events. GetPortList matches attached devices against a table of vendor and product IDs. Open
 * either asks for permission, keeping the port and throwing, or opens the device connection and
 * then the port. When access is granted, OnReceive calls Open again with the kept port. Port,
 * Connection and IsConnected are shared by Open, Close, Read and OnReceive, and failures show up
 * both as thrown exceptions and in OpenResult.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Android.App;
using Android.Content;
using Android.Hardware.Usb;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Hoho.Android.UsbSerial.Driver;

namespace QzDroid
{
    public class SerialUsbManager : BroadcastReceiver, IDisposable
    {
        private const string ActionUsbPermission = "com.android.example.USB_PERMISSTION";
        private const string ActionUsbState = "android.hardware.usb.action.USB_STATE";

        private Context Context;
        static UsbManager Manager;
        UsbDeviceConnection Connection;
        public UsbSerialPort Port { get; private set; }
        public bool IsConnected { get; private set; } = false;
        /// <summary>
        /// Holds the last failure from Open or from a permission answer; a successful Open does not
        /// reset it, so callers must read it in context.
        /// </summary>
        public Exception OpenResult { get; private set; } = null;

        #region Event 定義
        // イベントハンドラとメソッド
        public event EventHandler<bool> OnConnectStateChanged;

        #endregion

        /// <summary>
        /// Registers for permission answers and detach events before fetching the UsbManager; the
        /// registration lasts until Dispose unregisters it.
        /// </summary>
        public SerialUsbManager(Context context)
        {
            Context = context;

            // USBデバイスプラグイン、プラグアウトイベントの設定
            IntentFilter filter = new IntentFilter();
            filter.AddAction(SerialUsbManager.ActionUsbPermission); // USBアクセスのパーミッションを処理
            filter.AddAction(UsbManager.ActionUsbDeviceDetached); // USBデバイスが外された
            Context.RegisterReceiver(this, filter);

            // USBデバイスの状態を照会するためのオブジェクトを取得
            Manager = Context.GetSystemService(Context.UsbService) as UsbManager;
        }

        protected override void Dispose(bool disposing)
        {
            Context.UnregisterReceiver(this);
            base.Dispose(disposing);
        }

        #region ブロードキャストレシーバー

        // USBデバイスの状態変更を受信
        public override void OnReceive(Context context, Intent intent)
        {
            // パーミッション
            if (SerialUsbManager.ActionUsbPermission.Equals(intent.Action))
            {
                // A granted answer retries Open with the port kept by the earlier refused attempt,
                // then returns without touching OpenResult; if that retry throws, the exception is
                // kept in OpenResult instead.
                lock (this)
                {

                    UsbDevice device = (UsbDevice)intent.GetParcelableExtra(UsbManager.ExtraDevice);

                    if (intent.GetBooleanExtra(UsbManager.ExtraPermissionGranted, false))
                    {
                        if (device != null && Port != null)
                        {
                            try
                            {
                                Open(Port);
                                return;
                            }
                            catch (Exception ex)
                            {
                                this.OpenResult = ex;
                            }
                        }
                    }
                    else
                    {
                        // The user refused access, so an open failure is recorded without any
                        // attempt to open.
                        this.OpenResult = new UsbOpenException(this.Context);
                    }
                }
            }
            // デバイス取り外し処理
            else if (UsbManager.ActionUsbDeviceDetached.Equals(intent.Action))
            {
                UsbDevice device = intent.GetParcelableExtra(UsbManager.ExtraDevice) as UsbDevice;
                // Only the device behind the open port counts; IsConnected is cleared, but Port
                // and Connection stay set until Close is called.
                if (this.IsConnected &&
                    this.Connection != null &&
                    (Port.Driver.Device.DeviceId == device.DeviceId) )
                {
                    this.IsConnected = false;
                }
            }
        }

        #endregion


        /// <summary>
        /// The custom probe table limits matching to the listed vendor and product pairs, each
        /// driven as CDC ACM; every port of every matched driver goes into one flat list, which is
        /// empty when nothing matches.
        /// </summary>
        static public List<UsbSerialPort> GetPortList(Context context)
        {
            UsbManager manager = (UsbManager)context.GetSystemService(Context.UsbService);
            List<UsbSerialPort> list = new List<UsbSerialPort>();

            //Add vendor ID and product ID to the table of known usb devices.
            var table = new ProbeTable();
            table.AddProduct(7936, 8210, typeof(CdcAcmSerialDriver));
            table.AddProduct(0X1546, 0X01A9, typeof(CdcAcmSerialDriver));
            table.AddProduct(0x0d28, 0x0204, typeof(CdcAcmSerialDriver));

            var prober = new UsbSerialProber(table);
            var drivers = prober.FindAllDrivers(manager);

            foreach (var usbDriver in drivers)
            {
                foreach (var port in usbDriver.Ports)
                {
                    list.Add(port);
                }
            }

            return list;
        }

        /// <summary>
        /// Without permission, this sends the request, keeps the port and throws
        /// UsbAccessPermissionRequestingException, which marks a pending request rather than a
        /// final failure because OnReceive calls Open again once access is granted.
        /// </summary>
        public void Open(UsbSerialPort port)
        {
            if (!Manager.HasPermission(port.Driver.Device))
            {
                PendingIntent permissionIntent = PendingIntent.GetBroadcast(Context, 0, new Intent(ActionUsbPermission), 0);
                Manager.RequestPermission(port.Driver.Device, permissionIntent);
                this.Port = port;
                OpenResult = new UsbAccessPermissionRequestingException(this.Context);
                throw OpenResult;
            }

            // ポートを閉じ、Nullを設定
            Close();

            // Calling Close first releases any earlier port and connection, which also raises
            // OnConnectStateChanged with false before the new open; a null connection then means
            // the device could not be opened even with permission.
            Connection = Manager.OpenDevice(port.Driver.Device);
            if (Connection == null)
            {
                OpenResult = new UsbOpenException(this.Context);
                throw OpenResult;
            }

            this.Port = port;

            // 指定したポートをUSBデバイスに接続・オープン
            Port.Open(Connection);

            // 通信パラメータ設定
            Port.SetParameters(baudRate: 115200,
                               dataBits: 8,
                               stopBits: StopBits.One,
                               parity: Parity.None);

            // The line is set to 115200 baud, 8 data bits, 1 stop bit and no parity, then DTR and
            // RTS are raised; Close lowers both again.
            Port.SetDTR(true);
            Port.SetRTS(true);

            // 接続状態を更新
            OnConnectStateChanged?.Invoke(this, true);

            // The state event fires before this assignment, so handlers still see IsConnected as
            // false during the callback.
            this.IsConnected = true;
        }

        /// <summary>
        /// Lowers DTR and RTS, then closes the port before the connection; exceptions are caught so
        /// the port and connection are released and the state event and the IsConnected reset always
        /// happen, even when nothing was open.
        /// </summary>
        public void Close()
        {
            try
            {
                if (Port != null)
                {
                    this.Port.SetDTR(false);
                    this.Port.SetRTS(false);
                    this.Port.Close();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                this.Port = null;

                if (Connection != null)
                {
                    Connection.Close();
                    Connection.Dispose();
                    Connection = null;
                }
            }

            // 接続状態を更新
            OnConnectStateChanged?.Invoke(this, false);

            this.IsConnected = false;
        }

        /// <summary>
        /// Returns 0 when nothing is open, so a 0 can mean either no data or no port; otherwise it
        /// reads with a timeout argument of 0.
        /// </summary>
        public int Read(byte[] buffer)
        {
            if (Connection == null || Port == null)
            {
                return 0;
            }

            return Port.Read(buffer, 0);
        }

        /// <summary>
        /// Base for errors whose Message is looked up from a string resource that each subclass
        /// chooses through StringId, using the Context given at construction.
        /// </summary>
        public class SerialUsbException : ApplicationException
        {
            protected readonly Context Context;

            protected virtual int StringId { get; }

            public SerialUsbException(Context context)
            {
                this.Context = context;
            }

            public override string Message => Context.GetString(StringId);
        }

        public class UsbAccessPermissionRequestingException : SerialUsbException
        {
            public UsbAccessPermissionRequestingException(Context context) : base(context) { }
            protected override int StringId => Resource.String.SerialUsbApp_UsbAccessPermissionRequesting;
        }
        public class UsbDeviceNotFoundException : SerialUsbException
        {
            public UsbDeviceNotFoundException(Context context) : base(context) { }
            protected override int StringId => Resource.String.SerialUsbApp_UsbDeviceNotFound;
        }
        public class UsbOpenException : SerialUsbException
        {
            public UsbOpenException(Context context) : base(context) { }
            protected override int StringId => Resource.String.SerialUsbApp_UsbOpenException;
        }

    }
}
