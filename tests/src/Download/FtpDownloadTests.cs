/*
 * Downloads 300,000 seeded random bytes from the local FTP server through the processor that the
 * download factory picks for an FTP file. It checks that the factory chose the FluentFTP
 * processor, that the download completed and that the saved bytes equal the source.
 */
using System;
using System.IO;
using Elnero.Playback.Client.Shared.Communication;
using Elnero.Playback.Client.Shared.Download;
using Elnero.Playback.Client.Shared.Download.DownloadProcessors;
using Elnero.Playback.Client.Shared.Download.Enumerations;
using Elnero.Playback.Client.Shared.Download.Models;
using Elnero.Playback.Client.Shared.Logging;
using Xunit;

namespace Tests.Download
{
    /// <summary>
    /// This class shares the port-21 collection with the forward-and-store tests, so their FTP
    /// servers never run at the same time.
    /// </summary>
    [Collection("ftp-port-21")]
    public class FtpDownloadTests
    {
        [Fact]
        public void InProcessFluentFtpDownloadEndsWithRightBytes()
        {
            var content = new byte[300000];
            new Random(5).NextBytes(content);
            var temp = Path.Combine(Path.GetTempPath(), "dl-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            try
            {
                using (var ftp = new FtpServer())
                {
                    ftp.Put("media/clip.bin", content, DateTime.UtcNow);
                    // The expected checksum is the lowercase hex MD5 of the content, and the
                    // remote directory "/media" matches the folder where Put stored the file.
                    var file = new FtpFileDownload(Guid.NewGuid(), "clip.bin", null, FileDownloadPriority.Media, FileType.Additional, Md5.Of(content),
                        "127.0.0.1", "player", "secret", "/media", "local", Protocol.Ftp);
                    var config = new FileDownloadProcessorConfiguration(() => 65536, new Uri(temp), () => 1, () => false, () => null, () => 0,
                        () => null, () => true, () => false);
                    var processor = new DownloadProcessorFactory(null).Create(file, config, new RateLimiterGroup(), LogManager.GetLogger(GetType()));

                    Assert.IsType<FluentFtpFileDownloadProcessor>(processor);
                    // The status is asserted as soon as Start returns, so the test relies on Start
                    // running the download to its end on this thread.
                    processor.Start();

                    Assert.Equal(FileDownloadStatus.Completed, file.Status);
                    Assert.Equal(content, File.ReadAllBytes(file.DownloadUri.LocalPath));
                }
            }
            finally
            {
                Directory.Delete(temp, true);
            }
        }
    }
}
