using System;
using System.Diagnostics;
using System.IO;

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
            // Uses /usr/bin/python3 when it exists; otherwise python3 is looked up on the path.
            var python = File.Exists("/usr/bin/python3") ? "/usr/bin/python3" : "python3";
            process = Process.Start(new ProcessStartInfo(python, $"-m pyftpdlib -i 127.0.0.1 -p 21 -u player -P secret -d \"{Root}\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            });
            Harness.Listening(21, () => process.HasExited);
        }

        public void Put(string path, byte[] data, DateTime modifiedUtc)
        {
            var full = Path.Combine(Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllBytes(full, data);
            // The modification time is set after the write, because writing the file resets it.
            // The forward-and-store sync compares these times.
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
