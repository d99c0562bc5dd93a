// Stand-in of the QZNEO GNSS receiver box: command line entry.
using System;
using System.Threading;

namespace QzNeo
{
    public static class Program
    {
        const string Usage =
            "usage: QzNeo --capture FILE [--bind 127.0.0.1] [--port 5000] [--http-port 80 (0 = none)]\n" +
            "             [--name QZNEO] [--mac 00:11:22:33:44:55] [--version 1.0.0]\n" +
            "             [--rate BYTES_PER_SECOND (1000; 0 = unpaced)] [--once]";

        public static int Main(string[] args)
        {
            var options = new QzNeoBoxOptions();
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--capture": options.CaptureFile = args[++i]; break;
                        case "--bind": options.BindAddress = args[++i]; break;
                        case "--port": options.TcpPort = int.Parse(args[++i]); break;
                        case "--http-port": options.HttpPort = int.Parse(args[++i]); break;
                        case "--name": options.DeviceName = args[++i]; break;
                        case "--mac": options.WiFiMac = args[++i]; break;
                        case "--version": options.Version = args[++i]; break;
                        case "--rate": options.BytesPerSecond = int.Parse(args[++i]); break;
                        case "--once": options.Once = true; break;
                        default: throw new ArgumentException(args[i]);
                    }
                }
                if (options.CaptureFile == null)
                {
                    throw new ArgumentException("--capture is required");
                }
            }
            catch (Exception err)
            {
                Console.Error.WriteLine(err.Message);
                Console.Error.WriteLine(Usage);
                return 2;
            }

            using (var box = new QzNeoBox(options))
            {
                box.Start();
                Console.WriteLine($"QzNeo '{options.DeviceName}' listening on {options.BindAddress}: tcp {box.TcpPort}, http {(options.HttpPort == 0 ? "off" : box.HttpPort.ToString())}, replaying {options.CaptureFile} at {options.BytesPerSecond} B/s{(options.Once ? " once" : "")}");
                var quit = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; quit.Set(); };
                quit.WaitOne();
            }
            return 0;
        }
    }
}
