using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Elnero.Playback.Client.Shared.Download.RemoteDownloader.Ftp;
using Xunit;

namespace Tests.FtpDownloader
{
    // FluentFTP in 021 always dials port 21, so every test that serves FTP on 127.0.0.1:21 shares this collection.
    [Collection("ftp-port-21")]
    public class RemoteFtpDownloaderTests
    {
        private const string Exe = "Elnero.Splash.Player.FtpDownloader.exe";

        [Fact]
        public void RunningFtpDownloaderServesFileOverRemoting()
        {
            var work = Path.Combine(Path.GetTempPath(), "ftpdl-" + Guid.NewGuid().ToString("N"));
            var content = new byte[300000];
            new Random(7).NextBytes(content);
            Directory.CreateDirectory(Path.Combine(work, "root", "media"));
            File.WriteAllBytes(Path.Combine(work, "root", "media", "clip.bin"), content);
            var python = File.Exists("/usr/bin/python3") ? "/usr/bin/python3" : "python3";
            Process ftp = null, downloader = null;
            try
            {
                ftp = Start(python, $"-m pyftpdlib -i 127.0.0.1 -p 21 -u player -P secret -d \"{Path.Combine(work, "root")}\"", work);
                downloader = Start("mono", FindExe(), Path.GetDirectoryName(FindExe()));
                WaitForPort(21);
                WaitForPort(9185); // the ftpdownloaderPort of 021's shipped .config

                var processor = (IRemoteFtpFileDownloadProcessor)Activator.GetObject(
                    typeof(IRemoteFtpFileDownloadProcessor), "tcp://localhost:9185/fluentDownloader");
                var target = Path.Combine(work, "clip.tmp");
                processor.Download(new OutOfProcessFtpFileDownload
                {
                    TempPath = target, FileID = Guid.NewGuid(), FileName = "clip.bin", FtpServer = "127.0.0.1",
                    FtpUsername = "player", FtpPassword = "secret", FtpDirectory = "/media", Protocol = FtpEncryption.Ftp
                }, null);

                using (var md5 = MD5.Create())
                    Assert.Equal(md5.ComputeHash(content), md5.ComputeHash(File.ReadAllBytes(target)));
            }
            finally
            {
                foreach (var p in new[] { downloader, ftp })
                {
                    if (p != null && !p.HasExited) p.Kill();
                    p?.WaitForExit(5000);
                }
                Directory.Delete(work, true);
            }
        }

        private static Process Start(string file, string args, string dir)
        {
            return Process.Start(new ProcessStartInfo(file, args)
            {
                WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            });
        }

        private static string FindExe()
        {
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
            {
                var path = Path.Combine(d.FullName, "bin", Exe);
                if (File.Exists(path)) return path;
            }
            return Path.Combine("/work/main/bin", Exe);
        }

        private static void WaitForPort(int port)
        {
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    using (var client = new TcpClient()) { client.Connect("127.0.0.1", port); return; }
                }
                catch (SocketException) { Thread.Sleep(200); }
            }
            throw new TimeoutException("nothing listens on 127.0.0.1:" + port);
        }
    }
}
