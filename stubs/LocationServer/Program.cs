// Replacement of the location server API that LocationListManagerS2Cloud calls: command line entry.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace LocationServer
{
    public static class Program
    {
        const string Usage = "usage: LocationServer [--port 8090] [--account USER:PASSWORD]...";

        public static int Main(string[] args)
        {
            var options = new LocationServerOptions();
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--port":
                            options.Port = int.Parse(args[++i]);
                            break;
                        case "--account":
                            string account = args[++i];
                            int colon = account.IndexOf(':');
                            if (colon <= 0)
                            {
                                throw new ArgumentException("--account needs USER:PASSWORD");
                            }
                            options.Accounts[account.Substring(0, colon)] = account.Substring(colon + 1);
                            break;
                        default:
                            throw new ArgumentException(args[i]);
                    }
                }
            }
            catch (Exception err)
            {
                Console.Error.WriteLine(err.Message);
                Console.Error.WriteLine(Usage);
                return 2;
            }

            using (var server = new LocationServerHost(options))
            {
                server.Start();
                Console.WriteLine($"LocationServer listening on {server.BaseUrl} ({options.Accounts.Count} accounts)");
                var quit = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; quit.Set(); };
                // The web host takes SIGTERM from the runtime, so it has to end this wait too.
                using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => quit.Set()))
                {
                    quit.WaitOne();
                }
            }
            return 0;
        }
    }
}
