using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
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
    /// The player's services, started headless as the player starts them (Core.Player), check in with the CMS stand-in
    /// on a scenario of one face, one zone and one image design made here.
    /// </summary>
    public class CheckInTests : IDisposable
    {
        private static readonly Guid Face = new Guid("8a3f1d2e-0000-4000-8000-000000000001"), Zone = new Guid("8a3f1d2e-0000-4000-8000-000000000002"),
            Bundle = new Guid("8a3f1d2e-0000-4000-8000-000000000003"), Design = new Guid("8a3f1d2e-0000-4000-8000-000000000004"),
            Loop = new Guid("8a3f1d2e-0000-4000-8000-000000000005");

        private readonly string _work = Path.Combine(Path.GetTempPath(), "torroren-e2e-" + Guid.NewGuid().ToString("N"));
        private CmsStandIn _cms;
        private Core.Player _player;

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
            _cms = new CmsStandIn(scenario);
            _player = new Core.Player($"\"TorroRen.Network\": {{ \"NetworkService.DefaultEndpointUrl\": \"{_cms.Url}\", " +
                "\"NetworkService.CheckInIntervalSeconds\": \"3600\" }, " +
                $"\"Elnero.Splash.Player.AzureStorage\": {{ \"DownloadService.StorageUrl\": \"{_cms.Url}/media\" }}, ");

            // The first check-in (over HTTP) saves the layout and the playlist, then the design is downloaded.
            var media = Path.Combine(_player.Root, "local", "image.png");
            Until(() => Ids("select DesignID from CoreDesigns").Contains(Design) && File.Exists(media), "the design on disk");
            Assert.Equal(new[] { Face }, Ids("select FaceID from CoreFaceLayout"));
            Assert.Equal(new[] { Zone }, Ids("select ZoneID from CoreZoneLayout"));
            Assert.Equal(new[] { Loop }, Ids("select ZoneLoopID from CoreZoneLoops"));
            Assert.Equal(new[] { Bundle }, Ids("select BundleID from CoreZoneLoopSpots"));
            Assert.Equal(Md5(Path.Combine(scenario, "image.png")), Md5(media));

            // A design finished playing: its play log goes up with the next check-in, over HTTP and then over TCP (with the
            // HTTP endpoint refusing, so the upload can only have come through the Cloud Extender framing).
            PlayAndCheckIn(DateTime.Now.AddMinutes(-2));
            _player.Run(settings =>
            {
                foreach (var setting in settings)
                    ServiceManager.ConfigurationService.SetValue("TorroRen.Network", setting[0], setting[1]);
                return true;
            }, new[] { new[] { "NetworkService.OverrideEndpointIP", "127.0.0.1" }, new[] { "NetworkService.OverrideEndpointPort", _cms.TcpPort.ToString() },
                new[] { "NetworkService.DefaultEndpointUrl", "http://127.0.0.1:9" } });
            PlayAndCheckIn(DateTime.Now.AddMinutes(-1));
        }

        private Guid[] Ids(string sql) => _player.Run(query =>
        {
            using (var dalc = ServiceManager.DatabaseService.CreateDalc())
                return dalc.Query(query, r => r.GetGuid(0)).ToArray();
        }, sql);

        private void PlayAndCheckIn(DateTime played)
        {
            // As ZonePresenter.SavePlaylog does when a design has played; then, once the check-in under way has scheduled
            // the next one (until then the management command finds no check-in to bring forward), the next comes now.
            _player.Run(time =>
            {
                ServiceManager.LibraryService.SavePlayLog(new PlayLog(Design, time, null, Zone, null));
                ((Thread)typeof(TorroRen.Network.NetworkService).GetField("_refreshThread", BindingFlags.NonPublic | BindingFlags.Instance)
                    .GetValue(ServiceManager.NetworkService))?.Join(60000);
                return true;
            }, played);
            using (var client = new TcpClient("127.0.0.1", _player.ManagementPort))
            {
                var command = Encoding.ASCII.GetBytes("checkin;network");
                client.GetStream().Write(command, 0, command.Length);
                new StreamReader(client.GetStream()).ReadToEnd();
            }
            var line = $"play log: design {Design} \\(image.png\\) zone {Zone} .*{played.ToUniversalTime():yyyy-MM-dd HH:mm:ss}Z";
            Until(() => Regex.IsMatch(_cms.Log, line), line);
        }

        private void Until(Func<bool> condition, string what) => Harness.Until(condition, () =>
        {
            var log = _player == null ? "" : string.Join("\n", File.ReadLines(Path.Combine(_player.Root, "log", "player.log")).Where(l => !l.Contains(" DEBUG ")));
            return $"no {what}; the stand-in logged:\n{_cms.Log}\nthe player logged:\n{log}";
        }, 90, () => _cms.HasExited);

        private static string Md5(string file)
        {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(file)));
        }

        public void Dispose()
        {
            try
            {
                _player?.Dispose();
            }
            finally
            {
                _cms?.Dispose();
                if (Directory.Exists(_work)) Directory.Delete(_work, true);
            }
        }
    }
}
