// Stand-in for the TriMesh bridge (a device that can't be had here): the command line that starts it.
using System;
using System.IO;
using System.Threading;

namespace TriMesh.BridgeStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 8443;
            string token = null;
            string devices = Path.Combine(AppContext.BaseDirectory, "devices.json");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--token": token = args[i + 1]; break;
                    case "--devices": devices = args[i + 1]; break;
                    default: return Usage();
                }
            }
            if (token == null || args.Length % 2 != 0) return Usage();

            using (var bridge = new BridgeServer(token, File.ReadAllText(devices), Console.Out))
            using (var stop = new ManualResetEventSlim())
            {
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                bridge.Start(port);
                Console.WriteLine("TriMesh bridge stand-in on 127.0.0.1:" + bridge.Port + " with " + devices + "; Ctrl-C stops it.");
                stop.Wait();
            }
            return 0;
        }

        private static int Usage()
        {
            Console.Error.WriteLine("usage: BridgeStandIn --token TOKEN [--port 8443] [--devices devices.json]");
            return 2;
        }
    }
}
