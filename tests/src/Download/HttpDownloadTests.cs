/*
 * Tests the HTTP download processor against an HttpListener on a free local port that serves one
 * 600,000-byte random file and answers byte ranges. xUnit makes a new instance for each test, so
 * every test gets a fresh server, temporary folder and list of the Range headers received. The
 * tests assert which ranges were requested, showing that the processor fetches 262,144-byte
 * blocks. They also show that it resumes from a partial file named after the file ID in the
 * temporary folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using Elnero.Playback.Client.Shared.Download;
using Elnero.Playback.Client.Shared.Download.Enumerations;
using Elnero.Playback.Client.Shared.Download.Interfaces;
using Elnero.Playback.Client.Shared.Download.Models;
using Elnero.Playback.Client.Shared.Logging;
using Xunit;

namespace Tests.Download
{
    public class HttpDownloadTests : IDisposable
    {
        private readonly byte[] content = new byte[600000]; // two 256 KiB blocks and a short one
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// The server thread adds to this list and the test thread reads it, so adds are made under
        /// a lock.
        /// </summary>
        private readonly List<string> ranges = new List<string>();
        private readonly string temp = Path.Combine(Path.GetTempPath(), "dl-" + Guid.NewGuid().ToString("N"));
        private readonly Uri url;

        public HttpDownloadTests()
        {
            new Random(3).NextBytes(content);
            Directory.CreateDirectory(temp);
            var port = Harness.FreePort();
            url = new Uri($"http://127.0.0.1:{port}/media/clip.bin");
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // The thread is a background thread, so a GetContext call that is still blocked does
            // not keep the process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // Closing the listener makes the pending GetContext throw, which ends Serve.
            listener.Close();
            Directory.Delete(temp, true);
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch { return; }
                var range = context.Request.Headers["Range"];
                int from = 0, to = content.Length - 1;
                if (range != null)
                {
                    lock (ranges) ranges.Add(range);
                    // Parses "bytes=from-to" and clamps the end to the last byte. The third block
                    // request, 524288-786431, therefore gets bytes 524288 to 599999, which is
                    // 75,712 bytes.
                    var bounds = range.Substring("bytes=".Length).Split('-');
                    from = int.Parse(bounds[0]);
                    to = Math.Min(int.Parse(bounds[1]), to);
                    // A range gets 206, and a start past the end gets 416 with an empty body. A
                    // request without a Range header gets the default 200 and the whole file.
                    context.Response.StatusCode = from > to ? 416 : 206;
                }
                context.Response.ContentLength64 = Math.Max(0, to - from + 1);
                // HEAD requests get the length but no body.
                if (context.Request.HttpMethod != "HEAD" && from <= to) context.Response.OutputStream.Write(content, from, to - from + 1);
                context.Response.Close();
            }
        }

        private IFileDownloadProcessor Processor(FileDownload file)
        {
            // ChunkSize differs from the processor's 256 KiB block on purpose.
            var config = new FileDownloadProcessorConfiguration(() => 65536, new Uri(temp), () => 1, () => false, () => null, () => 0,
                () => null, () => true, () => false);
            return new DownloadProcessorFactory(null).Create(file, config, new RateLimiterGroup(), LogManager.GetLogger(GetType()));
        }

        [Fact]
        public void InterruptedDownloadResumesAtNextBlockWithRightBytes()
        {
            var file = new HttpFileDownload(Guid.NewGuid(), "clip.bin", null, FileDownloadPriority.Normal, FileType.Media, Md5.Of(content), false, url);
            var first = Processor(file);
            // Cancels at the first progress report, which leaves part of the file on disk.
            first.OnProgressChanged += f => first.Cancel();
            first.Start();
            Assert.Equal(FileDownloadStatus.Cancelled, file.Status);

            file.Status = FileDownloadStatus.NotStarted;
            Processor(file).Start();

            Assert.Equal(FileDownloadStatus.Completed, file.Status);
            // The first range is the block fetched before the cancel. The resumed download asks
            // for the next block rather than starting over, so the first block was kept.
            Assert.Equal(new[] { "bytes=0-262143", "bytes=262144-524287", "bytes=524288-786431" }, ranges);
            Assert.Equal(content, File.ReadAllBytes(file.DownloadUri.LocalPath));
        }

        [Fact]
        public void PartialFileOfNoWholeNumberOfBlocksResumesAtItsLastWholeBlock()
        {
            var file = new HttpFileDownload(Guid.NewGuid(), "clip.bin", null, FileDownloadPriority.Normal, FileType.Media, Md5.Of(content), false, url);
            // 300,000 bytes is one whole block of 262,144 bytes plus 37,856 bytes.
            using (var partial = File.Create(Path.Combine(temp, file.FileID.ToString())))
                partial.Write(content, 0, 300000);

            Processor(file).Start();

            Assert.Equal(FileDownloadStatus.Completed, file.Status);
            // The download resumes at 262,144, the end of the last whole block, and fetches the
            // 37,856 trailing bytes again.
            Assert.Equal(new[] { "bytes=262144-524287", "bytes=524288-786431" }, ranges);
            Assert.Equal(content, File.ReadAllBytes(file.DownloadUri.LocalPath));
        }

        [Fact]
        public void WrongChecksumIsRefusedAndFileDeleted()
        {
            var file = new HttpFileDownload(Guid.NewGuid(), "clip.bin", null, FileDownloadPriority.Normal, FileType.Media, "0123456789abcdef0123456789abcdef", false, url);
            Exception error = null;
            var processor = Processor(file);
            processor.OnError += (f, e) => error = e;
            processor.Start();

            Assert.Equal(FileDownloadStatus.Failed, file.Status);
            Assert.Contains("hash check", error.Message);
            // The partial file named after the file ID is gone after the failed check.
            Assert.False(File.Exists(Path.Combine(temp, file.FileID.ToString())));
        }
    }
}
