using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using TorroRen.Management;
using TorroRen.ServiceStack;

namespace Tests.Core
{
    /// <summary>
    /// The player's core as it starts (ServiceManager.DefaultInitialise, Run, RunAfterZoneReady), in an
    /// AppDomain of its own over a fresh temp root holding an empty cache/cache.db and the media files OnDisk,
    /// so the static state of ServiceManager, the scheduler, the paths and the database connection settings
    /// (DbProviderFactory keeps them in static fields each new SqliteDalc overwrites) is shared with no other
    /// test class. Its etc/CustomConfiguration.json points the CMS at a port that refuses at once and the
    /// management server at a free port (not the 9090 a running player may hold). Dispose unloads the domain
    /// with the services still up: after ServiceManager.Shutdown a check-in in flight fails unhandled (its
    /// finally block reads the configuration service), which ends the run.
    /// </summary>
    public sealed class Player : IDisposable
    {
        /// <summary>Files in the media folder, so the library has them on disk.</summary>
        public static readonly string[] OnDisk = { "1.png", "2.png", "3.png", "4.png", "5.png", "6.png" };

        public readonly int ManagementPort;
        private readonly AppDomain _domain;
        private readonly Remote _remote;
        private readonly string _root;

        public Player()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            ManagementPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            _domain = AppDomain.CreateDomain("torroren-core", null, AppDomain.CurrentDomain.SetupInformation);
            _remote = (Remote)_domain.CreateInstanceAndUnwrap(typeof(Remote).Assembly.FullName, typeof(Remote).FullName);
            _root = _remote.Start(ManagementPort);
        }

        /// <summary>
        /// Runs body in the player's domain. It must capture nothing (its delegate crosses the domain) and
        /// return a serializable value; an exception comes back as one carrying the original's text.
        /// </summary>
        public T Run<T>(Func<T> body) => _remote.Run(body);

        /// <summary>
        /// For a test class made with a Player (by xunit) or with null (in the player's domain): runs the calling
        /// test there, on a new instance of test's class, and returns true; returns false when player is null.
        /// </summary>
        public static bool RunThere(Player player, object test, [CallerMemberName] string method = null)
        {
            if (player == null) return false;
            player._remote.Invoke(test.GetType(), method);
            return true;
        }

        public void Dispose()
        {
            AppDomain.Unload(_domain);
            Directory.Delete(_root, true);
        }

        public class Remote : MarshalByRefObject
        {
            public static readonly List<string> Initialised = new List<string>();
            public static InterruptState? LastInterrupt;

            public string Start(int managementPort)
            {
                var root = Path.Combine(Path.GetTempPath(), "torroren-core-" + Guid.NewGuid().ToString("N"));
                typeof(TorroRen.Bootstrapper.Paths).GetField("rootDirectory", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, root);
                Directory.CreateDirectory(Path.Combine(root, "cache"));
                Directory.CreateDirectory(Path.Combine(root, "etc"));
                Directory.CreateDirectory(Path.Combine(root, "local"));
                foreach (var file in OnDisk)
                    File.WriteAllText(Path.Combine(root, "local", file), file);
                File.WriteAllBytes(Path.Combine(root, "cache", "cache.db"), new byte[0]);
                File.WriteAllText(Path.Combine(root, "etc", "CustomConfiguration.json"),
                    "{ \"TorroRen.Network\": { \"NetworkService.DefaultEndpointUrl\": \"http://127.0.0.1:9\" }, " +
                    "\"TorroRen.Management\": { \"TorroRen.Management.Port\": \"" + managementPort + "\" } }");
                Elnero.Playback.Client.Shared.Logging.LogManager.LogFileDirectory = Path.Combine(root, "log");
                Console.SetOut(TextWriter.Null);

                ServiceManager.OnServiceInitialized += a => Initialised.Add(a.Service.GetType().Name);
                ServiceManager.DefaultInitialise();
                ServiceManager.Run();
                ServiceManager.ManagementService.OnInterruptCommand += e => LastInterrupt = e.InterruptState;
                ServiceManager.RunAfterZoneReady();
                return root;
            }

            public T Run<T>(Func<T> body)
            {
                try
                {
                    return body();
                }
                catch (Exception e)
                {
                    throw new Exception(e.ToString());
                }
            }

            public void Invoke(Type type, string method)
            {
                var test = Activator.CreateInstance(type, (object)null);
                try
                {
                    Run(() => type.GetMethod(method).Invoke(test, null));
                }
                finally
                {
                    (test as IDisposable)?.Dispose();
                }
            }

            public override object InitializeLifetimeService() => null;
        }
    }
}
