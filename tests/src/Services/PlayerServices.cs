using System;
using System.IO;
using System.Reflection;
using TorroRen.ServiceStack;

namespace Tests.Services
{
    /// <summary>
    /// Starts, once per run, the player services these tests go through, the way ServiceManager starts
    /// them (in its default order), over a fresh temp root: cache/cache.db made by the DatabaseMigrator,
    /// a media folder the library lists, and a custom configuration whose CMS address refuses at once.
    /// </summary>
    public static class PlayerServices
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "torroren-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>Files in the media folder, so the library has them on disk.</summary>
        public static readonly string[] OnDisk = { "1.png", "2.png", "3.png", "4.png", "5.png", "6.png" };

        private static readonly object Gate = new object();
        private static bool _started;

        public static void Start()
        {
            lock (Gate)
            {
                if (_started) return;
                _started = true;
                foreach (var dir in new[] { "cache", "media", "temp", "etc", "log" })
                {
                    Directory.CreateDirectory(Path.Combine(Root, dir));
                    typeof(TorroRen.Environment.Paths).GetField(dir + "Directory", BindingFlags.NonPublic | BindingFlags.Static)
                        .SetValue(null, Path.Combine(Root, dir));
                }
                foreach (var file in OnDisk)
                    File.WriteAllText(Path.Combine(Root, "media", file), file);
                EventHandler removeRoot = (s, e) => { try { Directory.Delete(Root, true); } catch (IOException) { } };
                AppDomain.CurrentDomain.DomainUnload += removeRoot;
                AppDomain.CurrentDomain.ProcessExit += removeRoot;
                File.WriteAllText(Path.Combine(Root, "etc", "CustomConfiguration.json"),
                    "{ \"TorroRen.Network\": { \"NetworkService.DefaultEndpointUrl\": \"http://127.0.0.1:9\" } }");

                ServiceManager.RegisterService<TorroRen.Database.DatabaseService>();
                ServiceManager.RegisterService<TorroRen.EventLog.EventLogService>();
                ServiceManager.RegisterService<TorroRen.Configuration.ConfigurationService>();
                ServiceManager.RegisterService<TorroRen.Network.NetworkService>();
                ServiceManager.RegisterService<TorroRen.Download.DownloadService>();
                ServiceManager.RegisterService<TorroRen.ForwardAndStore.ForwardAndStoreService>();
                ServiceManager.RegisterService<TorroRen.DynamicContentRefresh.DynamicContentRefreshService>();
                ServiceManager.RegisterService<Player.Core.Services.OperatingHours.OperatingTimesService>();
                ServiceManager.RegisterService<TorroRen.Playlist.PlaylistService>();
                ServiceManager.RegisterService<Player.Core.Services.EmergencyMessage.EmergencyMessageService>();
                ServiceManager.RegisterService<TorroRen.Library.LibraryService>();
                ServiceManager.Run();
            }
        }
    }
}
