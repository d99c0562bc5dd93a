// Stand-in of the QZNEO GNSS receiver box: replays a capture of its byte stream over TCP and answers its HTTP GetParameters command.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace QzNeo
{
    public class QzNeoBoxOptions
    {
        public string CaptureFile;
        // Bytes to replay; when null they are read from CaptureFile.
        public byte[] Capture;
        public string BindAddress = "127.0.0.1";
        // 0 = a free port chosen by the system (see QzNeoBox.TcpPort).
        public int TcpPort = 5000;
        // 0 = no HTTP.
        public int HttpPort = 80;
        public string DeviceName = "QZNEO";
        public string WiFiMac = "00:11:22:33:44:55";
        public string Version = "1.0.0";
        // Pace of the replay in bytes per second; 0 = as fast as the client reads.
        public int BytesPerSecond = 1000;
        // Send the capture once, then keep the connection open and silent.
        public bool Once;
    }

    public class QzNeoBox : IDisposable
    {
        readonly QzNeoBoxOptions Options;
        byte[] Data;
        TcpListener StreamListener;
        TcpListener HttpListener;
        readonly List<TcpClient> Clients = new List<TcpClient>();
        volatile bool Running;

        public int TcpPort { get; private set; }
        public int HttpPort { get; private set; }

        public QzNeoBox(QzNeoBoxOptions options)
        {
            Options = options;
        }

        public void Start()
        {
            Data = Options.Capture ?? File.ReadAllBytes(Options.CaptureFile);
            IPAddress address = IPAddress.Parse(Options.BindAddress);
            Running = true;

            StreamListener = new TcpListener(address, Options.TcpPort);
            StreamListener.Start();
            TcpPort = ((IPEndPoint)StreamListener.LocalEndpoint).Port;
            StartThread(() => AcceptLoop(StreamListener, ServeStream));

            if (Options.HttpPort != 0)
            {
                HttpListener = new TcpListener(address, Options.HttpPort);
                HttpListener.Start();
                HttpPort = ((IPEndPoint)HttpListener.LocalEndpoint).Port;
                StartThread(() => AcceptLoop(HttpListener, ServeHttp));
            }
        }

        public void Stop()
        {
            Running = false;
            StreamListener?.Stop();
            HttpListener?.Stop();
            lock (Clients)
            {
                foreach (var client in Clients)
                {
                    client.Close();
                }
                Clients.Clear();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        static void StartThread(ThreadStart start)
        {
            new Thread(start) { IsBackground = true }.Start();
        }

        void AcceptLoop(TcpListener listener, Action<TcpClient> serve)
        {
            while (Running)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                lock (Clients)
                {
                    Clients.Add(client);
                }
                StartThread(() =>
                {
                    try
                    {
                        serve(client);
                    }
                    catch (Exception)
                    {
                        // The client went away or the box was stopped.
                    }
                    finally
                    {
                        lock (Clients)
                        {
                            Clients.Remove(client);
                        }
                        client.Close();
                    }
                });
            }
        }

        void ServeStream(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            int rate = Options.BytesPerSecond;
            int chunk = rate > 0 ? Math.Max(1, rate / 10) : 4096;
            do
            {
                for (int pos = 0; pos < Data.Length && Running; pos += chunk)
                {
                    int n = Math.Min(chunk, Data.Length - pos);
                    stream.Write(Data, pos, n);
                    if (rate > 0)
                    {
                        Thread.Sleep(n * 1000 / rate);
                    }
                }
            }
            while (Running && !Options.Once && Data.Length > 0);

            // Silent until the client closes the connection or the box stops.
            var buffer = new byte[256];
            while (Running && client.Client.Receive(buffer) > 0)
            {
            }
        }

        void ServeHttp(TcpClient client)
        {
            client.ReceiveTimeout = 5000;
            NetworkStream stream = client.GetStream();

            // Read the request head; a GET has no body.
            var head = new List<byte>();
            var buffer = new byte[1024];
            while (head.Count < 16384 && !EndsWithBlankLine(head))
            {
                int n = stream.Read(buffer, 0, buffer.Length);
                if (n == 0)
                {
                    return;
                }
                head.AddRange(new ArraySegment<byte>(buffer, 0, n));
            }
            string requestLine = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n")[0];
            string[] parts = requestLine.Split(' ');

            string body = null;
            if (parts.Length == 3 && parts[0] == "GET")
            {
                body = Answer(parts[1]);
            }

            string response = body == null
                ? "HTTP/1.1 404 Not Found\r\nContent-Type: text/plain\r\nContent-Length: 9\r\nConnection: close\r\n\r\nNot Found"
                : "HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\nConnection: close\r\n\r\n" + body;
            byte[] bytes = Encoding.UTF8.GetBytes(response);
            stream.Write(bytes, 0, bytes.Length);
        }

        static bool EndsWithBlankLine(List<byte> head)
        {
            int c = head.Count;
            return c >= 4 && head[c - 4] == '\r' && head[c - 3] == '\n' && head[c - 2] == '\r' && head[c - 1] == '\n';
        }

        // The JSON answer of "/cmd/?id=GetParameters&A=..&S=..", or null for any other target.
        string Answer(string target)
        {
            int q = target.IndexOf('?');
            string path = q < 0 ? target : target.Substring(0, q);
            if (path != "/cmd/" && path != "/cmd")
            {
                return null;
            }

            var config = new Dictionary<string, object>();
            var status = new Dictionary<string, object>();
            string id = null;
            foreach (string pair in (q < 0 ? "" : target.Substring(q + 1)).Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                if (eq < 0)
                {
                    continue;
                }
                string key = Uri.UnescapeDataString(pair.Substring(0, eq));
                string value = Uri.UnescapeDataString(pair.Substring(eq + 1));
                if (key == "id")
                {
                    id = value;
                }
                else if (key == "A")
                {
                    if (value == "DeviceName") config[value] = Options.DeviceName;
                    else if (value == "TcpServerPort") config[value] = TcpPort;
                }
                else if (key == "S")
                {
                    if (value == "CurWiFiMac") status[value] = Options.WiFiMac;
                    else if (value == "Version") status[value] = Options.Version;
                }
            }
            if (id != "GetParameters")
            {
                return null;
            }
            return JsonSerializer.Serialize(new Dictionary<string, object>
            {
                { "AppConfig", config },
                { "AppStatus", status },
            });
        }
    }
}
