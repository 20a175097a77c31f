using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests
{
    /// <summary>What the tests that start programs share: free ports, the build's files, waiting, started processes.</summary>
    public static class Harness
    {
        private static readonly object DomainCreation = new object();

        /// <summary>Mono builds its proxy of the default domain on the first CreateDomain: two at once can break it.</summary>
        public static AppDomain CreateDomain(string name, AppDomainSetup setup)
        {
            lock (DomainCreation) return AppDomain.CreateDomain(name, null, setup);
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>A file or folder of the checkout (e.g. "bin/CmsStandIn.exe"), found upwards of the tests' folder.</summary>
        public static string Find(string relative)
        {
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
            {
                var path = Path.Combine(d.FullName, relative);
                if (File.Exists(path) || Directory.Exists(path)) return path;
            }
            return Path.Combine("/work/main", relative);
        }

        /// <summary>Waits for condition; past the time, or once gaveUp holds, throws with failure's text.</summary>
        public static void Until(Func<bool> condition, Func<string> failure, int seconds = 120, Func<bool> gaveUp = null)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); !condition(); Thread.Sleep(250))
            {
                if (DateTime.Now > end || gaveUp?.Invoke() == true) throw new TimeoutException(failure());
            }
        }

        /// <summary>Waits until something listens on 127.0.0.1:port (or gaveUp holds).</summary>
        public static void Listening(int port, Func<bool> gaveUp = null) => Until(() =>
        {
            try
            {
                using (var client = new TcpClient()) client.Connect("127.0.0.1", port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }, () => "nothing listens on 127.0.0.1:" + port, 20, gaveUp);

        /// <summary>Starts a program whose output (standard and error) is appended to output.</summary>
        public static Process Start(string file, string arguments, StringBuilder output, string directory = null)
        {
            var process = Process.Start(new ProcessStartInfo(file, arguments)
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = directory ?? "" });
            DataReceivedEventHandler log = (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.OutputDataReceived += log;
            process.ErrorDataReceived += log;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        public static void Stop(Process process)
        {
            if (process == null) return;
            if (!process.HasExited) process.Kill();
            process.WaitForExit(5000);
        }
    }

    /// <summary>The CMS stand-in (bin/CmsStandIn.exe) on a scenario folder, on free ports, with what it logs.</summary>
    public sealed class CmsStandIn : IDisposable
    {
        public readonly int HttpPort = Harness.FreePort(), TcpPort = Harness.FreePort();
        private readonly StringBuilder _log = new StringBuilder();
        private readonly Process _process;

        public CmsStandIn(string scenario)
        {
            _process = Harness.Start("mono", $"\"{Harness.Find("bin/CmsStandIn.exe")}\" \"{scenario}\" --url {Url} --tcp-port {TcpPort} --storage-url {Url}/media", _log, scenario);
            Harness.Until(() => Log.Contains("Media storage:"), () => "the stand-in is not listening:\n" + Log, 90, () => HasExited);
        }

        public string Url => "http://127.0.0.1:" + HttpPort;

        public string Log
        {
            get { lock (_log) return _log.ToString(); }
        }

        public bool HasExited => _process.HasExited;

        public void Dispose() => Harness.Stop(_process);
    }
}
