using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using TorroRen.Library;
using TorroRen.ServiceStack;
using Xunit;

namespace Tests.EndToEnd
{
    /// <summary>
    /// The player's services, started headless as the player starts them, check in with the CMS stand-in
    /// (bin/CmsStandIn.exe) on a scenario of one face, one zone and one image design made here.
    /// </summary>
    public class CheckInTests : IDisposable
    {
        private static readonly Guid Face = new Guid("8a3f1d2e-0000-4000-8000-000000000001"), Zone = new Guid("8a3f1d2e-0000-4000-8000-000000000002"),
            Bundle = new Guid("8a3f1d2e-0000-4000-8000-000000000003"), Design = new Guid("8a3f1d2e-0000-4000-8000-000000000004"),
            Loop = new Guid("8a3f1d2e-0000-4000-8000-000000000005");

        private readonly string _work = Path.Combine(Path.GetTempPath(), "torroren-e2e-" + Guid.NewGuid().ToString("N"));
        private readonly StringBuilder _cmsLog = new StringBuilder();
        private readonly int _httpPort = FreePort(), _tcpPort = FreePort(), _managementPort = FreePort();
        private string _root;
        private Process _cms;
        private AppDomain _domain;
        private Player _player;

        [Fact]
        public void PlayerChecksInDownloadsTheDesignAndUploadsPlayLogsOverHttpAndTcp()
        {
            var scenario = Directory.CreateDirectory(Path.Combine(_work, "scenario")).FullName;
            using (var bitmap = new Bitmap(16, 9))
            {
                bitmap.SetPixel(3, 4, Color.Red);
                bitmap.Save(Path.Combine(scenario, "image.png"), ImageFormat.Png);
            }
            File.WriteAllText(Path.Combine(scenario, "scenario.json"),
                $"{{ \"faces\": [ {{ \"id\": \"{Face}\", \"zones\": [ {{ \"id\": \"{Zone}\" }} ] }} ], " +
                $"\"bundles\": [ {{ \"id\": \"{Bundle}\", \"designs\": [ {{ \"id\": \"{Design}\", \"file\": \"image.png\" }} ] }} ], " +
                $"\"zoneLoops\": [ {{ \"id\": \"{Loop}\", \"zone\": \"{Zone}\", \"spots\": [ {{ \"bundle\": \"{Bundle}\" }} ] }} ] }}");
            StartCms(scenario);

            _domain = AppDomain.CreateDomain("torroren-e2e", null, AppDomain.CurrentDomain.SetupInformation);
            _player = (Player)_domain.CreateInstanceAndUnwrap(typeof(Player).Assembly.FullName, typeof(Player).FullName);
            _root = _player.Start(Path.Combine(_work, "player"), $"{{ \"TorroRen.Network\": {{ \"NetworkService.DefaultEndpointUrl\": \"http://127.0.0.1:{_httpPort}\", " +
                "\"NetworkService.CheckInIntervalSeconds\": \"3600\" }, " +
                $"\"Elnero.Splash.Player.AzureStorage\": {{ \"DownloadService.StorageUrl\": \"http://127.0.0.1:{_httpPort}/media\" }}, " +
                $"\"TorroRen.Management\": {{ \"TorroRen.Management.Port\": \"{_managementPort}\" }} }}");

            // The first check-in (over HTTP) saves the layout and the playlist, then the design is downloaded.
            var media = Path.Combine(_root, "local", "image.png");
            Until(() => _player.Ids("select DesignID from CoreDesigns").Contains(Design) && File.Exists(media), "the design on disk");
            Assert.Equal(new[] { Face }, _player.Ids("select FaceID from CoreFaceLayout"));
            Assert.Equal(new[] { Zone }, _player.Ids("select ZoneID from CoreZoneLayout"));
            Assert.Equal(new[] { Loop }, _player.Ids("select ZoneLoopID from CoreZoneLoops"));
            Assert.Equal(new[] { Bundle }, _player.Ids("select BundleID from CoreZoneLoopSpots"));
            Assert.Equal(Md5(Path.Combine(scenario, "image.png")), Md5(media));

            // A design finished playing: its play log goes up with the next check-in, over HTTP and then over TCP (with the
            // HTTP endpoint refusing, so the upload can only have come through the Cloud Extender framing).
            PlayAndCheckIn(DateTime.Now.AddMinutes(-2));
            _player.Configure("NetworkService.OverrideEndpointIP", "127.0.0.1");
            _player.Configure("NetworkService.OverrideEndpointPort", _tcpPort.ToString());
            _player.Configure("NetworkService.DefaultEndpointUrl", "http://127.0.0.1:9");
            PlayAndCheckIn(DateTime.Now.AddMinutes(-1));
        }

        private void PlayAndCheckIn(DateTime played)
        {
            _player.SavePlayLog(Design, Zone, played);
            _player.AwaitCheckIn();
            using (var client = new TcpClient("127.0.0.1", _managementPort))
            {
                var command = Encoding.ASCII.GetBytes("checkin;network");
                client.GetStream().Write(command, 0, command.Length);
                new StreamReader(client.GetStream()).ReadToEnd();
            }
            var line = $"play log: design {Design} \\(image.png\\) zone {Zone} .*{played.ToUniversalTime():yyyy-MM-dd HH:mm:ss}Z";
            Until(() => { lock (_cmsLog) return Regex.IsMatch(_cmsLog.ToString(), line); }, line);
        }

        private void StartCms(string scenario)
        {
            var exe = FindExe("CmsStandIn.exe");
            _cms = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" \"{scenario}\" --url http://127.0.0.1:{_httpPort} --tcp-port {_tcpPort} " +
                $"--storage-url http://127.0.0.1:{_httpPort}/media") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            DataReceivedEventHandler log = (s, e) => { lock (_cmsLog) _cmsLog.AppendLine(e.Data); };
            _cms.OutputDataReceived += log;
            _cms.ErrorDataReceived += log;
            _cms.BeginOutputReadLine();
            _cms.BeginErrorReadLine();
            Until(() => { lock (_cmsLog) return _cmsLog.ToString().Contains("Media storage:"); }, "the stand-in listening");
        }

        private void Until(Func<bool> condition, string what)
        {
            for (var end = DateTime.Now.AddSeconds(90); !condition(); Thread.Sleep(250))
            {
                if (DateTime.Now > end || _cms.HasExited)
                {
                    var log = _root == null ? "" : string.Join("\n", File.ReadLines(Path.Combine(_root, "log", "player.log")).Where(l => !l.Contains(" DEBUG ")));
                    lock (_cmsLog)
                        throw new TimeoutException($"no {what}; the stand-in logged:\n{_cmsLog}\nthe player logged:\n{log}");
                }
            }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindExe(string name)
        {
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
            {
                var path = Path.Combine(d.FullName, "bin", name);
                if (File.Exists(path)) return path;
            }
            return Path.Combine("/work/main/bin", name);
        }

        private static string Md5(string file)
        {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(file)));
        }

        public void Dispose()
        {
            try
            {
                if (_player != null) _player.Stop(); // not ?. : its 'call' would run Stop here, not through the proxy
                if (_domain != null) AppDomain.Unload(_domain);
            }
            finally
            {
                if (_cms != null && !_cms.HasExited) _cms.Kill();
                _cms?.WaitForExit(5000);
                _cms?.Dispose();
                if (Directory.Exists(_work)) Directory.Delete(_work, true);
            }
        }

        /// <summary>
        /// The player in an AppDomain of its own (ServiceManager, the scheduler and the paths are static), started as
        /// PlayerClient starts its services (without the window, whose add-in root the client's start checks for), over a
        /// temp root whose etc/CustomConfiguration.json points it at the stand-in.
        /// </summary>
        public class Player : MarshalByRefObject
        {
            public string Start(string root, string customConfiguration)
            {
                typeof(TorroRen.Bootstrapper.Paths).GetField("rootDirectory", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, root);
                Directory.CreateDirectory(Path.Combine(root, "etc"));
                File.WriteAllText(Path.Combine(root, "etc", "CustomConfiguration.json"), customConfiguration);
                Console.SetOut(TextWriter.Null); // the player logs to <root>/log/player.log too
                var client = new Headless();
                Application.Initialise(null);
                Application.PushClient(client);
                Application.Run();
                ServiceManager.RunAfterZoneReady(); // what the window does once its zones run: starts the management server
                return root;
            }

            public Guid[] Ids(string sql)
            {
                using (var dalc = ServiceManager.DatabaseService.CreateDalc())
                    return dalc.Query(sql, r => r.GetGuid(0)).ToArray();
            }

            public void Configure(string key, string value) => ServiceManager.ConfigurationService.SetValue("TorroRen.Network", key, value);

            // As ZonePresenter.SavePlaylog does when a design has played.
            public void SavePlayLog(Guid design, Guid zone, DateTime played) =>
                ServiceManager.LibraryService.SavePlayLog(new PlayLog(design, played, null, zone, null));

            // Waits for the check-in under way: until its last step has scheduled the next one, the management command finds
            // no check-in to bring forward, and services shut down under it fail that step.
            public void AwaitCheckIn() =>
                ((Thread)typeof(TorroRen.Network.NetworkService).GetField("_refreshThread", BindingFlags.NonPublic | BindingFlags.Instance)
                    .GetValue(ServiceManager.NetworkService))?.Join(60000);

            public void Stop()
            {
                AwaitCheckIn();
                Application.Shutdown();
            }

            public override object InitializeLifetimeService() => null;
        }

        private class Headless : Client
        {
            public override string ClientID => "Tests.EndToEnd";
        }
    }
}
