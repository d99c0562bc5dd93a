/*
 * Keeps one background thread connected to a positioning device over TCP, Bluetooth RFCOMM or USB
 * serial, and feeds every received byte to a QzMessageParser. Each parsed NMEA or UBX message is
 * re-sent as a broadcast intent, and the fix is also merged into QzNeoLocationInfo. OnCreate
 * starts the worker thread, which idles until an ActionStart intent sets the target. Setting
 * IsRequestChangeConnection makes the running transport loop return, so the outer loop reconnects
 * with the new settings. When enabled, the merged fix is also pushed to the GPS and network test
 * providers. A foreground notification mirrors the connection status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Reflection;

using Android.App;
using Android.Locations;
using Android.Bluetooth;
using Android.Content;
using Android.OS;
using Android.Runtime;

using AndroidX.Core.App;

using CoreDroid;
using Hoho.Android.UsbSerial.Driver;

using Java.Util;

using QzDroid.MessageParser;

using Environment = System.Environment;

namespace QzDroid
{
    /// <summary>
    /// Registered under a fixed Java class name and, with IsolatedProcess false, runs in the app's
    /// own process.
    /// </summary>
    [Service(Name = "jp.co.core.qzdroid.services.QzNeoClientService", IsolatedProcess =false)]
    public class QzNeoClientService : Service
    {
        /// <summary>
        /// ParseConnectionString picks the type from the URL prefix and only ever yields Tcp,
        /// BluetoothClassic or UsbSerial. CommTask has no case for Unknown, so with that type a
        /// pass connects nothing and reports disconnected.
        /// </summary>
        public enum ConnectTypes
        {
            Unknown,
            Tcp,
            BluetoothClassic,
            UsbSerial,
        }


        #region Connection to QZNEOS
        /// <summary>
        /// Actions handled by OnStartCommand. ActionStart and ActionInquireStatus have their own
        /// branches. Any other action, ActionDismiss included, stops the service.
        /// </summary>
        public const string ActionStart              = "StartConnection";
        public const string ActionDismiss            = "DismissConnection";
        public const string ActionInquireStatus      = "InquireStatus";

        /// <summary>
        /// Actions of the broadcasts this service sends. Receivers tell payloads apart by these
        /// strings.
        /// </summary>
        public const string ActionSendNmea           = "SendNmea";
        public const string ActionSendLocation       = "SendLocation";
        public const string ActionSendMessage        = "SendMessage";
        public const string ActionSendStatusMessage  = "SendStatusMessage";
        public const string ActionSendUbx            = "SendUbx";

        /// <summary>
        /// Extra keys read only from an ActionStart intent.
        /// </summary>
        public const string ActionExtra_UseMock = "UseMock";
        public const string ActionExtra_ConnectionStrings = "ConnectionStrings";

        /// <summary>
        /// URL schemes understood by ParseConnectionString. A string with no "://" at all is
        /// treated as TCP.
        /// </summary>
        public const string PrefixTcpConnection           = "tcp://";
        public const string PrefixBluetoothConnection     = "bt://";
        public const string PrefixUsbSerialConnection     = "usbs://";

        /// <summary>
        /// OnDestroy sets the stop flag on the main thread and the worker polls it. It is volatile
        /// so the worker sees the change without locking.
        /// </summary>
        Thread CommThread;
        volatile bool RequestToStopToCommThread;

        /// <summary>
        /// Written by OnStartCommand and read by the worker at the start of each connection
        /// attempt. While the address is empty, the worker idles.
        /// </summary>
        string  QzNeoAddress = "";
        int     QzNeoPortNo;
        ConnectTypes QzNeoConnectType = ConnectTypes.Tcp;
        /// <summary>
        /// Holds the latest value of every fix field that has arrived, plus the device identity.
        /// SendLocationMessage fills it and SetMockLocation reads it.
        /// </summary>
        public QzNeoLocationInfo QzNeoLocationInfo { get; private set; } = new QzNeoLocationInfo();


        #endregion

        #region Message

        /// <summary>
        /// Last status resource id that was broadcast. SetSendStatus(-1) re-broadcasts it, and
        /// ActionInquireStatus checks it to decide whether to stop.
        /// </summary>
        int statusResId = Resource.String.notify_status_offline;

        #endregion


        #region Common of receiving and sending
        
        List<byte> ReceiveBuffer = new List<byte>();
        /// <summary>
        /// Shared 1024-byte scratch buffer used by whichever transport loop is running. Only the
        /// worker thread touches it.
        /// </summary>
        readonly byte[] ReadBuffer = new byte[1024];

        /// <summary>
        /// Set by ActionStart and cleared by a transport loop once it is connected. While it is
        /// set, the loop returns so CommTask reconnects using the new address and type.
        /// </summary>
        volatile bool IsRequestChangeConnection;

        /// <summary>
        /// Created once in InitializeMessageParser. The transport loops feed it one byte at a time,
        /// and complete messages arrive at Parser_OnMessageReceived.
        /// </summary>
        QzMessageParser Parser;

        /// <summary>
        /// The order matters. The location manager must exist before the worker can mock positions,
        /// the channel before any notification is posted, and the parser before the worker calls
        /// Parser.Add. Exceptions are logged so service creation does not crash.
        /// </summary>
        public override void OnCreate()
        {
            try
            {
                Tools.WriteLine("OnCreate!!");

                base.OnCreate();
                locationManager = GetSystemService(Context.LocationService) as LocationManager;
                InitializeNotification();

                InitializeMessageParser();

                StartToCommunicate();
            }
            catch (Exception err)
            {
                Log.Message(err);
            }
        }

        /// <summary>
        /// Handles the three kinds of command intent. It always returns Sticky, so Android restarts
        /// the service after killing it. Exceptions, such as NotSupportedException from a bad
        /// connection string, are logged rather than rethrown.
        /// </summary>
        public override StartCommandResult OnStartCommand(Android.Content.Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId)
        {
            try
            {
                if (intent.Action == ActionStart)
                {
                    // Raised before the target fields change, so a connected transport loop drops
                    // its link and the next CommTask pass uses the new values.
                    IsRequestChangeConnection = true;

                    UseMockLocation = intent.GetBooleanExtra(ActionExtra_UseMock, false);
                    ParseConnectionString(
                        intent.GetStringExtra(ActionExtra_ConnectionStrings),
                        out QzNeoAddress, out QzNeoPortNo, out QzNeoConnectType
                    );

                    // Clears the previous device's identity so broadcasts omit it until the new
                    // connection fills it in again.
                    QzNeoLocationInfo.ID = null;
                    QzNeoLocationInfo.Name = null;
                    QzNeoLocationInfo.Version = null;

                    // Starts with empty text. SetConnectionStatus later fills the same
                    // notification through UpdateNotificationMessage.
                    StartNotificationForForgroundService();

                    Tools.WriteLine($"OnStartCommand IP={QzNeoAddress}, Port={QzNeoPortNo}, Type={QzNeoConnectType}");
                }
                else if (intent.Action == ActionInquireStatus)
                {
                    // Re-broadcasts the stored status to whoever asked. If nothing is connected,
                    // the service stops itself.
                    SetSendStatus(-1);
                    if (statusResId == Resource.String.notify_status_offline)
                    {
                        this.StopService(new Intent(this, this.Class));
                    }

                }
                else
                {
                    // Dismiss and unknown actions report offline before stopping, so listeners
                    // update before OnDestroy stops the worker.
                    SetSendStatus(Resource.String.notify_status_offline);
                    this.StopService(new Intent(this, this.Class));
                }
            }
            catch (Exception err)
            {
                Log.Message(err);
            }

            return StartCommandResult.Sticky;
        }

        /// <summary>
        /// Not bindable. Clients talk to the service only through command intents and broadcasts.
        /// </summary>
        public override IBinder OnBind(Intent intent)
        {
            Tools.WriteLine("OnBind!!");
            return null;
        }

        public override bool OnUnbind(Intent intent)
        {

            return base.OnUnbind(intent);
        }

        /// <summary>
        /// Signals the worker and waits up to 3 s for it. The transport loops check the flag on
        /// every pass, but a thread blocked in a connect call may outlive the wait. After that, the
        /// test providers are removed and the notification is cancelled.
        /// </summary>
        public override void OnDestroy()
        {
            try
            {
                RequestToStopToCommThread = true;

                if (CommThread != null && CommThread.IsAlive)
                {
                    CommThread.Join(3000);
                }

                RemoveMockLocation();

                NotificationManager notificationManager = (NotificationManager)GetSystemService("notification");
                notificationManager.Cancel(NotificationId);

                base.OnDestroy();
            }
            catch (Exception err)
            {
                Log.Message(err);
            }
        }

        /// <summary>
        /// Broadcasts free text in the "message" extra and also writes it to the debug log.
        /// </summary>
        protected void SendMessage(string msg)
        {
            var intent = new Intent();
            intent.PutExtra("message", msg);
            intent.SetAction(ActionSendMessage);
            SendBroadcast(intent);

            Tools.WriteLine(msg);
        }

        /// <summary>
        /// Broadcasts a string resource id in the "status" extra. Receivers resolve it to text.
        /// </summary>
        protected void SendStatusMessage(int msgId)
        {
            var intent = new Intent();
            intent.PutExtra("status", msgId);
            intent.SetAction(ActionSendStatusMessage);
            SendBroadcast(intent);
        }

        /// <summary>
        /// With -1 it re-broadcasts the stored status without changing it. Any other id is
        /// broadcast and then remembered. Example: after SetSendStatus(notify_status_connected), a
        /// later SetSendStatus() sends connected again.
        /// </summary>
        protected void SetSendStatus(int resId = -1)
        {
            if (resId == -1) {
                SendStatusMessage(statusResId);
                return;
            }

            this.SendStatusMessage(resId);
            statusResId = resId;
        }

        public static void ParseConnectionString(string connection, out string address, out int port, out ConnectTypes type)
        {
            string c = connection.Trim();
            if (c.StartsWith(PrefixTcpConnection))
            {
                c = c.Substring(PrefixTcpConnection.Length);
                // A TCP target may have at most one colon. Two or more throw.
                string[] splited = c.Split(':');
                if (splited.Length == 1)
                {
                    address = c;
                    // Port used when the TCP target names none.
                    port = 5000; // Default
                    type = ConnectTypes.Tcp;
                }
                else if (splited.Length == 2)
                {
                    address = splited[0];
                    if (!int.TryParse(splited[1], out port))
                    {
                        throw new NotSupportedException(connection);
                    }
                    type = ConnectTypes.Tcp;
                }
                else
                {
                    throw new NotSupportedException(connection);
                }
            }
            else if (c.StartsWith(PrefixBluetoothConnection))
            {
                // Not split on ':', because a Bluetooth hardware address itself contains colons.
                c = c.Substring(PrefixBluetoothConnection.Length);
                address = c;
                port = 0;
                type = ConnectTypes.BluetoothClassic;
            }
            else if (c.StartsWith(PrefixUsbSerialConnection))
            {
                c = c.Substring(PrefixUsbSerialConnection.Length);
                string[] splited = c.Split(':');
                // The USB target must be "address:port". CommTaskForUsb later checks that the
                // address part has the form VID.PID.
                if (splited.Length != 2)
                {
                    throw new NotSupportedException(connection);
                }
                address = splited[0];
                if (!int.TryParse(splited[1], out port))
                {
                    throw new NotSupportedException(connection);
                }
                type = ConnectTypes.UsbSerial;
            }
            else
            {
                // A bare host or host:port is re-parsed with the tcp prefix added. The recursion
                // ends after one step because the new string matches the TCP branch.
                if (c.IndexOf("://") == -1)
                {
                    ParseConnectionString(PrefixTcpConnection + connection, out address, out port, out type);
                }
                else
                {
                    throw new NotSupportedException(connection);
                }
            }
        }

        /// <summary>
        /// Does nothing while the worker is alive, so repeated calls never start a second thread.
        /// The stop flag is reset before a new thread starts.
        /// </summary>
        public void StartToCommunicate()
        {
            if (CommThread != null && CommThread.IsAlive)
            {
                return;
            }
            RequestToStopToCommThread = false;
            CommThread = new Thread(CommTask);
            CommThread.Start();
        }

        /// <summary>
        /// Each pass of the outer loop is one connection attempt. The transport method returns when
        /// the link ends through a change request, disconnect, silence or stop. Afterwards the
        /// identity is cleared and a NoFix location is broadcast so listeners drop the stale
        /// position.
        /// </summary>
        void CommTask()
        {
            Tools.WriteLine("Start a thread to receive...");

            int lastReceiveTickCount = Environment.TickCount;
            NextMockLocationUpdateTime = Environment.TickCount;
            while (RequestToStopToCommThread == false)
            {
                try
                {
                    // Removes the test providers between attempts so no mocked position lingers
                    // while disconnected. SetMockLocation registers them again once data flows.
                    RemoveMockLocation();
                    // With no target, it polls every 500 ms. Each pass re-broadcasts the status
                    // text, but UpdateNotificationMessage skips reposting text that has not
                    // changed.
                    if (QzNeoAddress == "")
                    {
                        Thread.Sleep(500);
                        this.SetConnectionStatus(GetString(Resource.String.status_no_target_device));
                        SetSendStatus(Resource.String.notify_status_offline);
                        continue;
                    }
                    // Marks the start of this attempt. The catch block uses it to decide whether
                    // to back off.
                    lastReceiveTickCount = Environment.TickCount;
                    switch (QzNeoConnectType)
                    {
                        case ConnectTypes.Tcp:
                            CommTaskForTcpClient();
                            break;
                        case ConnectTypes.BluetoothClassic:
                            CommTaskForBluetooth();
                            break;
                        case ConnectTypes.UsbSerial:
                            CommTaskForUsb();
                            break;
                    }
                    QzNeoLocationInfo.ID = null;
                    QzNeoLocationInfo.Name = null;
                    QzNeoLocationInfo.Version = null;
                    // SendLocationMessage also copies this Quality into QzNeoLocationInfo.
                    // SetMockLocation's switch then falls to its default and pushes no position.
                    SendLocationMessage(new NmeaData() { Quality = (int)Quality.NoFix });

                    SetConnectionStatus( GetString(Resource.String.status_disconnected));
                }
                catch(Exception err)
                {
                    try
                    {
                        this.SetConnectionStatus(string.Format(GetString(Resource.String.status_message_raise_an_error_when_commuticating), err.Message));
                        SetSendStatus(Resource.String.notify_status_error);
                        SendLocationMessage(new NmeaData() { Quality = (int)Quality.NoFix });

                        // An attempt that ran longer than 5 s, such as a link that worked and then
                        // dropped, retries at once. A quick failure, such as a refused connect
                        // after 200 ms, waits 5 s in 100 ms steps so a stop request is still
                        // noticed promptly.
                        if (Environment.TickCount- lastReceiveTickCount>5000)
                        {
                            continue;
                        }
                        int waitEndTickCount = Environment.TickCount + 5000;
                        while (RequestToStopToCommThread == false)
                        {
                            if (Environment.TickCount > waitEndTickCount)
                            {
                                break;
                            }
                            Thread.Sleep(100);
                        }
                    }catch(Exception err2)
                    {
                        Tools.WriteLine(err2.Message);
                    }

                }
            }
            Tools.WriteLine("Finish the thread to receive.");
        }



        /// <summary>
        /// Fire-and-forget query for the device identity over HTTP on the default port, running
        /// alongside the TCP read loop. The first location broadcasts may therefore go out before
        /// ID, Name and Version are filled in.
        /// </summary>
        async void GetQzNeoInfoForTcpClient()
        {
            try
            {
                using (var httpClient = new HttpClient())
                {
                    string target = "/cmd/?id=GetParameters&A=DeviceName&S=CurWiFiMac&S=Version";
                    using (JsonDocument jsonDoc = JsonDocument.Parse(await (await httpClient.GetAsync("http://" + QzNeoAddress + target)).Content.ReadAsStringAsync()))
                    {
                        // Reads AppConfig.DeviceName, AppStatus.CurWiFiMac and AppStatus.Version
                        // from the JSON reply. A missing property throws and lands in the catch.
                        QzNeoLocationInfo.Name = jsonDoc.RootElement.GetProperty("AppConfig").GetProperty("DeviceName").GetString();
                        QzNeoLocationInfo.ID = jsonDoc.RootElement.GetProperty("AppStatus").GetProperty("CurWiFiMac").GetString();
                        QzNeoLocationInfo.Version = jsonDoc.RootElement.GetProperty("AppStatus").GetProperty("Version").GetString();
                    }
                    // Colons become hyphens, so "AA:BB" becomes "AA-BB". A null ID throws here and
                    // also lands in the catch.
                    QzNeoLocationInfo.ID = QzNeoLocationInfo.ID.Replace(':', '-');
                }
            }
            catch (Exception err)
            {
                // On any failure the ID becomes a random UUID and the name becomes "Unknown".
                // Version keeps whatever value it had.
                QzNeoLocationInfo.ID =  Java.Util.UUID.RandomUUID().ToString();
                QzNeoLocationInfo.Name = "Unknown";
                Log.Message(err);
            }

        }

        /// <summary>
        /// The TcpClient constructor connects synchronously. A failure throws out to CommTask,
        /// which reports the error and backs off. Once connected, the loop polls Available instead
        /// of blocking, so the stop and change flags are checked about every millisecond.
        /// </summary>
        void CommTaskForTcpClient()
        {
            SetConnectionStatus(string.Format(GetString(Resource.String.status_try_to_connect_to_device_at), QzNeoAddress, QzNeoPortNo));
            SetSendStatus(Resource.String.notify_status_try_to_connect);

            GetQzNeoInfoForTcpClient();
            // load device_name anazsync

            using (var tcpClient = new TcpClient(QzNeoAddress, QzNeoPortNo))
            using (var stream = tcpClient.GetStream())
            {
                SetConnectionStatus(string.Format(GetString(Resource.String.status_connected_with_the_device_at), QzNeoAddress, QzNeoPortNo));
                SetSendStatus(Resource.String.notify_status_connected);

                int lastReceiveTickCount = Environment.TickCount;
                // Cleared only after the link is up. A later ActionStart sets it again and ends
                // this loop.
                IsRequestChangeConnection = false;
                while (RequestToStopToCommThread == false)
                {
                    if (IsRequestChangeConnection)
                    {
                        return;
                    }

                    if(tcpClient.Client.Connected==false)
                    {
                        return;
                    }
                    // Called on every iteration. SetMockLocation throttles itself to one update
                    // per 200 ms.
                    SetMockLocation();
                    int len = tcpClient.Available;
                    if (len == 0)
                    {
                        // After 30 s with no bytes, this returns, and CommTask reconnects.
                        if (Environment.TickCount > (lastReceiveTickCount + 30 * 1000))
                        {
                            return;
                        }
                        Thread.Sleep(1);
                        continue;
                    }
                    // Reads no more than the buffer holds. Any excess stays queued for the next
                    // iteration.
                    int length = Math.Min(ReadBuffer.Length, len);
                    stream.Read(ReadBuffer, 0, length);
                    lastReceiveTickCount = Environment.TickCount;
                    // Bytes go to the parser in arrival order. Complete messages are handled by
                    // Parser_OnMessageReceived.
                    for (int i = 0; i < length; i++)
                    {
                        Parser.Add(ReadBuffer[i]);
                    }
                    
                }
            }
        }

        /// <summary>
        /// Looks up the remote device by the hardware address in QzNeoAddress and opens an insecure
        /// RFCOMM socket to the service UUID in SPP_UUID. Identity comes from the device name and
        /// address, and Version is a fixed placeholder. Exceptions are logged and rethrown so
        /// CommTask applies its backoff. The finally block releases the socket on every exit.
        /// </summary>
        void CommTaskForBluetooth()
        {
            BluetoothManager bluetoothManager = this.BaseContext.GetSystemService(Context.BluetoothService) as BluetoothManager;
            BluetoothDevice device = bluetoothManager.Adapter.GetRemoteDevice(QzNeoAddress);
            UUID SPP_UUID = UUID.FromString("00001101-0000-1000-8000-00805f9b34fb");
            SetConnectionStatus(string.Format(GetString(Resource.String.status_try_to_connect_device_at), device.Name, QzNeoAddress));
            SetSendStatus(Resource.String.notify_status_try_to_connect);

            BluetoothSocket socket = null;
            try
            {
                socket = device.CreateInsecureRfcommSocketToServiceRecord(SPP_UUID);
                socket.Connect();
                SetConnectionStatus(string.Format(GetString(Resource.String.status_connected_with_device_at), device.Name, QzNeoAddress));
                SetSendStatus(Resource.String.notify_status_connected);
                QzNeoLocationInfo.Name = device.Name;
                QzNeoLocationInfo.ID = QzNeoAddress;
                QzNeoLocationInfo.Version = "-.-.-";

                int lastReceiveTickCount = Environment.TickCount;
                IsRequestChangeConnection = false;
                while (RequestToStopToCommThread == false)
                {
                    if (IsRequestChangeConnection)
                    {
                        break;
                    }
                    if (!socket.IsConnected)
                    {
                        break;
                    }
                    SetMockLocation();
                    // Checking availability first avoids a blocking Read, so the flags are polled
                    // about every 10 ms.
                    if (!socket.InputStream.IsDataAvailable())
                    {
                        Thread.Sleep(10);
                        continue;
                    }
                    int len = socket.InputStream.Read(ReadBuffer, 0, ReadBuffer.Length);
                    // Unlike the TCP loop, silence here only writes a log line and resets the
                    // timer. The loop ends only on stop, a change request, a socket drop or an
                    // exception.
                    if (len == 0)
                    {
                        if (Environment.TickCount > (lastReceiveTickCount + 30 * 1000))
                        {
                            Tools.WriteLine("NO MESSAGE ARRIVED FROM QZNEO WITHIN 3SEC.");
                        }
                        lastReceiveTickCount = Environment.TickCount;
                        Thread.Sleep(1);
                        continue;
                    }
                    else
                    {
                        // A completely full read is logged. Any remaining bytes are picked up on
                        // the next iteration.
                        if (len == ReadBuffer.Length)
                        {
                            Tools.WriteLine("BUFFER OVERFLOW ============================");
                        }
                    }
                    socket.InputStream.Flush();
                    lastReceiveTickCount = Environment.TickCount;

                    for (int i = 0; i < len; i++)
                    {
                        Parser.Add(ReadBuffer[i]);
                    }


                }
            }catch(Exception err)
            {
                Tools.WriteLine(err.Message);
                throw;
            }finally
            {
                // Close is skipped if the socket is already disconnected, but Dispose always runs.
                if (socket != null)
                {
                    if (socket.IsConnected) {
                        socket.Close();
                    }
                    socket.Dispose();
                    socket = null;
                }
            }


        }


        /// <summary>
        /// The address must be "VID.PID" as decimal integers. "1027.24577" with port 0 selects the
        /// first serial port numbered 0 on a device with vendor id 1027 and product id 24577. If no
        /// port matches, UsbDeviceNotFoundException goes to CommTask. The manager is closed and
        /// disposed in finally.
        /// </summary>
        void CommTaskForUsb()
        {

            SerialUsbManager manager = null;
            try
            {
                manager = new SerialUsbManager(BaseContext);
                try
                {
                    // QzNeoAddress = <VID>.<PID>, PortNo = port number
                    string[] adrs = QzNeoAddress.Split('.');
                    if (adrs.Length != 2)
                    {
                        throw new ArgumentException("USB VID/PID is illegal.");
                    }
                    if (!int.TryParse(adrs[0], out int vid))
                    {
                        throw new ArgumentException("USB VID is illegal.");
                    }
                    if (!int.TryParse(adrs[1], out int pid))
                    {
                        throw new ArgumentException("USB PID is illegal.");
                    }

                    UsbSerialPort serialPort = null;
                    // Takes the first port that matches the port number, vendor id and product id.
                    var serialPortList = SerialUsbManager.GetPortList(BaseContext);
                    foreach (var port in serialPortList)
                    {
                        if (port.PortNumber != QzNeoPortNo)
                        {
                            continue;
                        }
                        if (port.Driver.Device.VendorId != vid)
                        {
                            continue;
                        }
                        if (port.Driver.Device.ProductId != pid)
                        {
                            continue;
                        }
                        serialPort = port;
                        break;
                    }
                    if (serialPort==null)
                    {
                        throw new SerialUsbManager.UsbDeviceNotFoundException(BaseContext);
                    }
                    manager.Open(serialPort);
                }
                catch (SerialUsbManager.UsbAccessPermissionRequestingException)
                {
                    // Open has asked the user for USB permission. This polls once a second until
                    // the manager reports connected or a stop is requested. Any other failure that
                    // Open later records in OpenResult is thrown.
                    while (!manager.IsConnected)
                    {
                        if (RequestToStopToCommThread)
                        {
                            return;
                        }
                        if(manager.OpenResult!=null && manager.OpenResult is not SerialUsbManager.UsbAccessPermissionRequestingException)
                        {
                            throw manager.OpenResult;
                        }
                        Thread.Sleep(1000);
                    }
                }

                // The USB path sets no identity. ID, Name and Version stay null, and PutExtra
                // leaves _id, _name and _ver out of location broadcasts.
                SetConnectionStatus(GetString(Resource.String.status_connected));
                SetSendStatus(Resource.String.notify_status_connected);

                int lastReceiveTickCount = Environment.TickCount;
                IsRequestChangeConnection = false;
                while (RequestToStopToCommThread == false)
                {
                    if (IsRequestChangeConnection)
                    {
                        return;
                    }

                    if (!manager.IsConnected)
                    {
                        return;
                    }

                    SetMockLocation();
                    // Read fills ReadBuffer and returns the byte count. Zero means nothing arrived
                    // this time.
                    var len = manager.Read(ReadBuffer);
                    if (len == 0)
                    {
                        // Silence is only logged. The timer restarts and the link stays open until
                        // IsConnected becomes false.
                        if (Environment.TickCount > (lastReceiveTickCount + 30 * 1000))
                        {
                            Tools.WriteLine("NO MESSAGE ARRIVED FROM QZNEO WITHIN 3SEC.");
                        }
                        lastReceiveTickCount = Environment.TickCount;
                        Thread.Sleep(1);
                        continue;
                    }
                    else
                    {
                        if (len == ReadBuffer.Length)
                        {
                            Tools.WriteLine("BUFFER OVERFLOW ============================");
                        }
                    }
                    lastReceiveTickCount = Environment.TickCount;

                    for (int i = 0; i < len; i++)
                    {
                        Parser.Add(ReadBuffer[i]);
                    }

                }
            }
            finally
            {

                manager.Close();
                manager.Dispose();
            }

        }

        #endregion

        #region  Parser

        /// <summary>
        /// Guarded so the handler is subscribed only once, even if called again.
        /// </summary>
        private void InitializeMessageParser()
        {
            if (Parser == null)
            {
                Parser = new QzMessageParser();
                Parser.OnMessageReceived += Parser_OnMessageReceived;
            }
        }

        /// <summary>
        /// NMEA messages produce two broadcasts: the raw sentence, then the parsed values. UBX
        /// messages are forwarded as raw bytes. Any other message type is ignored.
        /// </summary>
        private void Parser_OnMessageReceived(object sender, QzMessage e)
        {
            if (e is QzNmeaMessage)
            {
                var nmea = e as QzNmeaMessage;
                this.SendNmeaMessage(nmea.NmeaString);
                this.SendLocationMessage(nmea.Values);
            }
            else if (e is QzUbxMessage)
            {
                var ubx = e as QzUbxMessage;
                this.SendUbxMessage(ubx.RawData);
            }
        }

        protected void SendNmeaMessage(string nmea)
        {
            var intent = new Intent();
            intent.PutExtra("nmea", nmea);
            intent.SetAction(ActionSendNmea);
            SendBroadcast(intent);
        }

        protected void SendUbxMessage(byte[] ubx)
        {
            var intent = new Intent();
            intent.PutExtra("ubx", ubx);
            intent.SetAction(ActionSendUbx);
            SendBroadcast(intent);
        }

        #endregion

        #region Location and Mock

        /// <summary>
        /// Set from each ActionStart intent. Any mocking failure turns it off until the next
        /// ActionStart.
        /// </summary>
        public bool UseMockLocation { get; set; } = false;

        /// <summary>
        /// Chooses the intent overload from the boxed value's type. Null values are skipped.
        /// DateTime values are stored as a long tick count. Types other than double, int, string
        /// and DateTime are dropped without notice.
        /// </summary>
        void PutExtra(Intent intent, string name, object value)
        {
            if (value == null)
            {
                return;
            }
            if(value is double?)
            {
                intent.PutExtra(name, (double)value);
            }else if (value is int?)
            {
                intent.PutExtra(name, (int)value);
            }else if (value is string)
            {
                intent.PutExtra(name, (string)value);
            }else if (value is DateTime?)
            {
                intent.PutExtra(name, ((DateTime)value).Ticks);
            }
        }
        /// <summary>
        /// Walks the public NmeaData properties by reflection. Each non-null value becomes an
        /// extra, except TalkerID and MessageID, and is copied into QzNeoLocationInfo. Nulls are
        /// skipped, so QzNeoLocationInfo keeps the last value of each field across sentences. A
        /// NoFix message broadcasts Quality but leaves the stored latitude and longitude as they
        /// were.
        /// </summary>
        private void SendLocationMessage(NmeaData newInfo)
        {
            var intent = new Intent();
            foreach (var prop in typeof(NmeaData).GetProperties())
            {
                var value = prop.GetValue(newInfo);
                if (value == null)
                {
                    continue;
                }

                if (prop.Name != "TalkerID" && prop.Name != "MessageID")
                {
                    PutExtra(intent, prop.Name, value);
                }

                // Works because QzNeoLocationInfo derives from NmeaData, so the same PropertyInfo
                // applies to it.
                prop.SetValue(this.QzNeoLocationInfo, value);
            }

            // If only TalkerID or MessageID were set, no extras exist and nothing is broadcast.
            if (intent.Extras == null || intent.Extras.KeySet().Count == 0)
            {
                return;
            }

            // Identity fields that are null are left out. The record time is the current UTC time
            // in ticks.
            PutExtra(intent, "_id", this.QzNeoLocationInfo.ID);
            PutExtra(intent, "_name", this.QzNeoLocationInfo.Name);
            PutExtra(intent, "_ver", this.QzNeoLocationInfo.Version);
            PutExtra(intent, "_record_datetime", DateTime.UtcNow);


            intent.SetAction(ActionSendLocation);
            SendBroadcast(intent);
        }

        /// <summary>
        /// Both providers get the same mocked position.
        /// </summary>
        readonly string[] providers = new string[]{
            LocationManager.GpsProvider,
            LocationManager.NetworkProvider,
        };

        LocationManager locationManager;
        bool isMockingLocation = false;
        /// <summary>
        /// Environment.TickCount deadline in milliseconds before the next mock update is allowed.
        /// </summary>
        int NextMockLocationUpdateTime = 0;

        /// <summary>
        /// Runs at most once per 200 ms. The deadline is pushed forward in finally, even after a
        /// failure. The first successful call registers and enables the test providers, and later
        /// calls only push positions. If this app is not allowed to mock locations, Android throws,
        /// and mocking is turned off.
        /// </summary>
        void SetMockLocation()
        {
            if (UseMockLocation == false)
            {
                return;
            }
            if (Environment.TickCount < NextMockLocationUpdateTime)
            {
                return;
            }

            try
            {
                foreach (var provider in providers)
                {
                    if (isMockingLocation == false)
                    {
                        locationManager.AddTestProvider(provider, false, false, false, false, true, false, false, Power.Medium, Android.Hardware.SensorStatus.AccuracyMedium);
                        locationManager.SetTestProviderEnabled(provider, true);
                    }

                    // ここからセットしてあげる
                    Location loc = new Location(provider) { Latitude = this.QzNeoLocationInfo.Latitude ?? 0, Longitude = this.QzNeoLocationInfo.Longitude ?? 0, Altitude = this.QzNeoLocationInfo.Altitude ?? 0, Time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
                    // A missing latitude, longitude or altitude is pushed as 0. A null course
                    // fails this comparison, so no bearing is set. When a course is present, it
                    // gets a fixed 45-degree accuracy.
                    if (this.QzNeoLocationInfo.CourseOverGround >=0)
                    {
                        loc.Bearing = (float)this.QzNeoLocationInfo.CourseOverGround;
                        loc.BearingAccuracyDegrees = 45;
                    }

                    // The fix quality sets the reported accuracy in metres. Autonomous gives 3 and
                    // RTK fixed gives 0.02. Any other quality, NoFix included, skips this
                    // provider, so no position is pushed.
                    switch (this.QzNeoLocationInfo.Quality) {
                        case (int)Quality.Autonomous:
                            loc.Accuracy = 3;
                            break;
                        case (int)Quality.Differential:
                            loc.Accuracy = 0.4f;
                            break;
                        case (int)Quality.RtkFloat:
                            loc.Accuracy = 0.2f;
                            break;
                        case (int)Quality.RtkFixed:
                            loc.Accuracy = 0.02f;
                            break;
                        default:
                            continue;
                    }

                    // ElapsedRealtimeNanos exists only on API 17 and later.
                    if ((int)Android.OS.Build.VERSION.SdkInt > 16)
                    {
                        loc.ElapsedRealtimeNanos = SystemClock.ElapsedRealtimeNanos();
                    }
                    locationManager.SetTestProviderLocation(provider, loc);
                }
                // Marks the providers as registered so they are not added again. The notification
                // text then gains the mock suffix.
                isMockingLocation = true;
                UpdateNotificationMessage();
            }
            catch (Exception err)
            {
                // Reports the failure and turns mocking off, so this does not fail again every 200
                // ms.
                SendMessage(this.GetString(Resource.String.status_message_location_mock_faculed)+ err.Message);
                UseMockLocation = false;
            }
            finally
            {
                NextMockLocationUpdateTime = Environment.TickCount + 200;
            }

        }

        /// <summary>
        /// Removes each provider separately, ignoring errors such as a provider that was never
        /// added. It then clears the flag so SetMockLocation registers them afresh.
        /// </summary>
        void RemoveMockLocation()
        {
            if (isMockingLocation == false)
            {
                return;
            }

            foreach (var provider in providers)
            {
                try
                {
                    locationManager.RemoveTestProvider(provider);
                }
                catch (Exception)
                {

                }
            }
            isMockingLocation = false;
            UpdateNotificationMessage();
        }

        #endregion

        #region  Notification

        /// <summary>
        /// One id shared by StartForeground, Notify and Cancel, so each update replaces the same
        /// notification.
        /// </summary>
        const int NotificationId = 1000;
        const string ChannelID = "connection_notification";
 

        /// <summary>
        /// Notification channels exist only on API 26 and later. On earlier versions the compat
        /// builder ignores the channel id.
        /// </summary>
        void InitializeNotification()
        {
            if ((int)Build.VERSION.SdkInt < 26)
            {
                return;
            }
            var channel = new NotificationChannel(ChannelID, GetString(Resource.String.notify_channel_name), NotificationImportance.Low)
            {
                Description = GetString(Resource.String.notify_channel_description)
            };
            NotificationManager notificationManager = (NotificationManager)GetSystemService("notification");
            notificationManager.CreateNotificationChannel(channel);
        }

        /// <summary>
        /// Tapping the notification opens MainActivity. The dismiss action sends ActionDismiss to
        /// this service, and OnStartCommand's last branch handles it by stopping the service.
        /// </summary>
        private Notification CreateNotification(string Message)
        {
            // Tap
            Intent tapIntent = new Intent(this.BaseContext, typeof(MainActivity));

            PendingIntent tapPendingIntent = PendingIntent.GetActivity(this.BaseContext, 0, tapIntent, 0);

            // 解除
            Intent dismissIntent = new Intent(this, this.Class);
            dismissIntent.SetAction(ActionDismiss);
            PendingIntent pendingDismissIntent = PendingIntent.GetService(this, 0, dismissIntent, PendingIntentFlags.UpdateCurrent);

            var builder = new NotificationCompat.Builder(this, ChannelID)
                .SetSmallIcon(Resource.Drawable.ic_stat_satellite)
                .SetLargeIcon(Android.Graphics.BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.satellite))
                .SetContentTitle(Resources.GetString(Resource.String.notify_title))
                .SetContentText(Message);

            builder.SetPriority((int)NotificationPriority.Default)
                .SetContentIntent(tapPendingIntent).SetAutoCancel(true);
            builder.AddAction(Resource.Drawable.ic_launcher_foreground, GetString(Resource.String.status_dissmiss_button), pendingDismissIntent);

            return builder.Build();
        }

        /// <summary>
        /// The last posted text, used to skip redundant Notify calls.
        /// </summary>
        string ConnectionStatus = "";
        string LastNotifyMessage = "";
        void StartNotificationForForgroundService()
        {
            StartForeground(NotificationId, CreateNotification(""));
        }

        /// <summary>
        /// Example: status "Connected" while mocking gives "Connected " plus the mock title.
        /// Without mocking it is "Connected " with a trailing space. Identical text is not
        /// reposted, so frequent SetMockLocation calls do not flood the notification manager.
        /// </summary>
        void UpdateNotificationMessage()
        {
            var MessageToBeUpdate = ConnectionStatus + " " +(isMockingLocation?GetString(Resource.String.title_message_with_mock_loco):"");
            if(MessageToBeUpdate == LastNotifyMessage)
            {
                return;
            }
            NotificationManager notificationManager = (NotificationManager)GetSystemService("notification");
            notificationManager.Notify(NotificationId, CreateNotification(MessageToBeUpdate));
            LastNotifyMessage = MessageToBeUpdate;
        }

        /// <summary>
        /// Updates the notification and also broadcasts the same text as a free-text message.
        /// </summary>
        void SetConnectionStatus(string Status)
        {
            ConnectionStatus = Status;
            UpdateNotificationMessage();
            SendMessage(Status);
        }

        #endregion
    }

    /// <summary>
    /// A NmeaData with device identity added. Its properties receive values through reflection in
    /// SendLocationMessage.
    /// </summary>
    public class QzNeoLocationInfo : NmeaData
    {
        /// <summary>
        /// A null Quality is treated as 0 before conversion to text.
        /// </summary>
        public string QualityMessage
        {
            get
            {
                return QzNmeaMessage.ToQualityString(this.Quality ?? 0);
            }
        }

        /// <summary>
        /// Set per transport. TCP fills them from the HTTP query or the fallback, and Bluetooth
        /// from the device name and address. USB leaves them null.
        /// </summary>
        public string ID { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }

        public DateTime? RecordDateTime { get; set; } 
    }

}
