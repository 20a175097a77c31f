// Stand-in for the CMS (the check-in server and media storage players talk to); the CMS is a server that commands
// other machines and is not rebuilt. It lets the player's own check-in, downloads and play-log uploads run end to end
// on one machine, answering from a scenario folder (scenario.json and the media files it names; see Scenario.cs).
// Everything listens on 127.0.0.1; the defaults match the player's DefaultConfiguration.json:
//   check-in over WCF/HTTP:  http://127.0.0.1:8081/SplashPlayerService.svc/Compress   (--url)
//   check-in over TCP:       127.0.0.1:8082, the Cloud Extender framing               (--tcp-port)
//   media storage:           http://127.0.0.1:8081/media/<DesignID>                    (--storage-url)
// Usage: mono bin/CmsStandIn.exe <scenario folder> [--url http://127.0.0.1:8081] [--tcp-port 8082]
//                                [--storage-url http://127.0.0.1:8081/media]
// It runs until stopped (Ctrl+C or a signal); each request it answers is logged to the console.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Agatha.Common;
using Elnero.Playback.Client.Shared.Logging;
using TorroRen.Common;

namespace CmsStandIn
{
    public static class Program
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(Program));

        public static int Main(string[] args)
        {
            string folder = null;
            var url = "http://127.0.0.1:8081";
            var storageUrl = "http://127.0.0.1:8081/media";
            var tcpPort = 8082;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--url": url = args[++i]; break;
                    case "--storage-url": storageUrl = args[++i]; break;
                    case "--tcp-port": tcpPort = int.Parse(args[++i]); break;
                    case "-h":
                    case "--help": folder = null; i = args.Length; break;
                    default: folder = args[i]; break;
                }
            }
            if (folder == null)
            {
                Console.Error.WriteLine("Usage: mono CmsStandIn.exe <scenario folder> [--url http://127.0.0.1:8081] [--tcp-port 8082] [--storage-url http://127.0.0.1:8081/media]");
                return 2;
            }

            folder = Path.GetFullPath(folder);
            Uri baseUri, storageUri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out baseUri) || !Uri.TryCreate(storageUrl, UriKind.Absolute, out storageUri)
                || !baseUri.IsLoopback || !storageUri.IsLoopback || baseUri.Scheme != "http" || storageUri.Scheme != "http")
            {
                Console.Error.WriteLine("--url and --storage-url must be http URLs on 127.0.0.1.");
                return 2;
            }

            // The same message classes the player registers (Application.cs), so the serializers know every request.
            new ClientConfiguration(typeof(BaseTorroRenRequest).Assembly, null).Initialize();

            var processor = new CheckInProcessor(folder);
            Scenario scenario;
            try
            {
                scenario = processor.LoadScenario();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("The scenario in [{0}] cannot be read: {1}", folder, e.Message);
                return 1;
            }

            var storage = new StorageServer(processor, storageUri);
            var wcf = new WcfServer(processor, baseUri);
            var tcp = new TcpServer(processor, storage, tcpPort);
            try
            {
                storage.Start();
                wcf.Start();
                tcp.Start();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Cannot listen on {0}, {1} or 127.0.0.1:{2}: {3}", storageUri, baseUri, tcpPort, e.Message);
                return 1;
            }

            Logger.InfoFormat("CMS stand-in on scenario [{0}]: {1} face(s), {2} zone(s), {3} design(s), {4} zone loop(s)", folder, scenario.Faces.Count,
                scenario.Faces.Sum(f => f.Zones.Count), scenario.Designs.Count, scenario.ZoneLoops.Count);
            foreach (var design in scenario.Designs)
            {
                Logger.InfoFormat("  design {0} bundle {1}: {2} ({3} ms, md5 {4})", design.DesignID, design.BundleID, design.URN, design.DurationMs, design.Checksum);
            }
            Logger.InfoFormat("Check-in over HTTP: {0}", wcf.Address);
            Logger.InfoFormat("Check-in over TCP (Cloud Extender framing): 127.0.0.1:{0}", tcpPort);
            Logger.InfoFormat("Media storage: {0}/<DesignID>, update zip under {0}/player/versions/", storageUri.ToString().TrimEnd('/'));

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            stop.WaitOne();

            Logger.Info("Stopping.");
            tcp.Dispose();
            wcf.Dispose();
            storage.Dispose();
            return 0;
        }
    }
}
