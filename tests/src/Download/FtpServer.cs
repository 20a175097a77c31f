using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Tests.Download
{
    /// <summary>
    /// Debian's pyftpdlib on 127.0.0.1:21 (FluentFTP dials port 21), user "player"/"secret", serving a temporary folder.
    /// </summary>
    internal sealed class FtpServer : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "ftp-" + Guid.NewGuid().ToString("N"));
        private readonly Process process;

        public FtpServer()
        {
            Directory.CreateDirectory(Root);
            var python = File.Exists("/usr/bin/python3") ? "/usr/bin/python3" : "python3";
            process = Process.Start(new ProcessStartInfo(python, $"-m pyftpdlib -i 127.0.0.1 -p 21 -u player -P secret -d \"{Root}\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            });
            for (var i = 0; i < 100 && !process.HasExited; i++)
            {
                try
                {
                    using (var client = new TcpClient()) { client.Connect("127.0.0.1", 21); return; }
                }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new InvalidOperationException("pyftpdlib did not start on 127.0.0.1:21");
        }

        public void Put(string path, byte[] data, DateTime modifiedUtc)
        {
            var full = Path.Combine(Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllBytes(full, data);
            File.SetLastWriteTimeUtc(full, modifiedUtc);
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
            process.WaitForExit(5000);
            Directory.Delete(Root, true);
        }
    }
}
