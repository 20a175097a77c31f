/*
 * Starts the built FTP downloader program under mono and serves a random 300000-byte file from a
 * local FTP server. It then asks the program, over .NET remoting, to download that file into the
 * server's root folder, and compares the MD5 hashes of the served and downloaded bytes. The
 * finally block always stops the downloader, even when the port wait, the remote call or the
 * assertion throws.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Elnero.Playback.Client.Shared.Download.RemoteDownloader.Ftp;
using Tests.Download;
using Xunit;

namespace Tests.FtpDownloader
{
    // FluentFTP in the FtpDownloader always dials port 21, so every test that serves FTP on 127.0.0.1:21 shares this collection.
    [Collection("ftp-port-21")]
    public class RemoteFtpDownloaderTests
    {
        private const string Exe = "Elnero.Splash.Player.FtpDownloader.exe";

        [Fact]
        public void RunningFtpDownloaderServesFileOverRemoting()
        {
            // Seed 7 gives the same content on every run, so a mismatch can be repeated.
            var content = new byte[300000];
            new Random(7).NextBytes(content);
            var exe = Harness.Find("bin/" + Exe);
            using (var ftp = new FtpServer())
            {
                ftp.Put("media/clip.bin", content, DateTime.UtcNow);
                var downloader = Harness.Start("mono", exe, new StringBuilder(), Path.GetDirectoryName(exe));
                try
                {
                    // Activator.GetObject below only builds a proxy and does not connect, so
                    // waiting for the port first keeps the Download call from hitting a refused
                    // connection while the program is still starting.
                    Harness.Listening(9185); // the ftpdownloaderPort of the FtpDownloader's shipped .config

                    var processor = (IRemoteFtpFileDownloadProcessor)Activator.GetObject(
                        typeof(IRemoteFtpFileDownloadProcessor), "tcp://localhost:9185/fluentDownloader");
                    var target = Path.Combine(ftp.Root, "clip.tmp");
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
                    Harness.Stop(downloader);
                }
            }
        }
    }
}
