/*
 * Downloads one file over HTTP in byte-range chunks into a temp file named by the download's
 * FileID, resuming from the last whole chunk already on disk. The total size comes from a HEAD
 * request (GetFileSize), and GetBlockSize derives a chunk size from it. The loop waits on the
 * shared rate limiter, fetches each range through GetFileChunk with up to three attempts, then
 * appends the bytes to the file and advances File.BytesDownloaded, which also serves as the write
 * position. The loop ends when the last chunk index is reached, when the byte count equals the
 * file size, or on cancellation. It then validates the file and raises the completion events.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using Elnero.Playback.Client.Shared.Download.Enumerations;
using Elnero.Playback.Client.Shared.Download.Extensions;
using Elnero.Playback.Client.Shared.Download.Interfaces;
using Elnero.Playback.Client.Shared.Download.Models;
using Elnero.Playback.Client.Shared.Logging;
using Elnero.Playback.Client.Shared.IO;
using System.Reflection;

namespace Elnero.Playback.Client.Shared.Download.DownloadProcessors
{
    class HttpFileDownloadProcessor : BaseFileDownloadProcessor
    {
        public new HttpFileDownload File
        {
            get
            {
                return (HttpFileDownload)base.File;
            }
        }
        private IWebProxy _webProxyConfiguration;
        /// <summary>
        /// The proxy is used for both the HEAD size request and every range request; the base class
        /// supplies its default I/O managers.
        /// </summary>
        public HttpFileDownloadProcessor(HttpFileDownload download,
                                        IFileDownloadProcessorConfiguration config,
                                        IRateLimiter fileDownloadLimiters,
                                        ILogger logger,
                                        IWebProxy webProxyConfiguration
            )
            : base(download, config, fileDownloadLimiters, logger)
        {
            _webProxyConfiguration = webProxyConfiguration;
        }

        protected override void DownloadFileInternal()
        {
            try
            {
                var outputFile = new Uri(Path.Combine(Configuration.DownloadTempPath.LocalPath, File.FileID.ToString()));
                int currentChunkIndex = 0;
                long fileSize = GetFileSize(File.Url, _webProxyConfiguration);
                int blockSize = GetBlockSize(fileSize);

                // Resume rounds down to whole chunks: with a 262144-byte block, a 600000-byte file
                // gives index 2 and BytesDownloaded 524288, so the partial third chunk is fetched
                // again.
                if (Elnero.Playback.Client.Shared.IO.File.Exists(outputFile))
                {
                    long size = Elnero.Playback.Client.Shared.IO.File.GetSize(outputFile);
                    currentChunkIndex = (int)(size / blockSize);

                    Logger.Info(string.Format("Resuming download for file '{0}' that had been partially downloaded. Downloaded so far: {1} bytes. Resuming from Chunk Index {2}.", outputFile.LocalPath, size, currentChunkIndex));
                    File.BytesDownloaded = (long)currentChunkIndex * blockSize;
                }

                File.Started = DateTime.Now;
                File.Status = FileDownloadStatus.InProgress;
                RaiseOnStarted();

                bool finished = false;

                // Integer division, so the last index may cover a partial chunk: with 600000 bytes
                // and 262144-byte blocks, chunks 0, 1 and 2 are fetched, and the third is 75712
                // bytes.
                long maxAmountOfChunks = fileSize / blockSize;

                while (!finished && !Cancelled)
                {
                    if (!FileDownloadLimiters.TryProcess(1))
                    {
                        Thread.Sleep(1000);
                        // The size check also runs while waiting, so a download whose bytes are
                        // already complete can end without taking a limiter slot.
                        finished = (finished || fileSize == File.BytesDownloaded);
                        continue;
                    }

                    try
                    {
                        bool chunkDownloaded = false;
                        int downloadedChunkSize = 0;
                        long chunkRangeFrom = ((long)currentChunkIndex * blockSize);
                        long chunkRangeTo = chunkRangeFrom + blockSize - 1;
                        // Set before fetching, so the loop stops after the final index even if the
                        // byte count does not match the size.
                        finished = (maxAmountOfChunks == currentChunkIndex);
                        int tryCount = 0;

                        // At most three attempts per chunk, one second apart; the third failure is
                        // not logged but leads to the exception below.
                        while (!chunkDownloaded && tryCount < 3)
                        {
                            try
                            {
                                using (HttpWebResponse chunkWebResponse = GetFileChunk(File.Url, chunkRangeFrom, chunkRangeTo, _webProxyConfiguration))
                                {
                                    using (Stream input = chunkWebResponse.GetResponseStream())
                                    {
                                        // A missing or non-numeric Content-Length throws here and
                                        // counts as a failed attempt.
                                        downloadedChunkSize = int.Parse(chunkWebResponse.Headers["Content-Length"]);

                                        // The current BytesDownloaded value is passed to the
                                        // append along with the length, so the chunk goes right
                                        // after the bytes already counted.
                                        input.AppendToFile(File.BytesDownloaded, downloadedChunkSize, outputFile.LocalPath);

                                        chunkDownloaded = true;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                tryCount++;
                                if (tryCount < 3)
                                {
                                    Logger.ErrorFormat("HttpFileDownloadProcessor - {0} - Error downloading from Blob storage - Retry #{1} : {2}", File.Url, tryCount, ex.Message);
                                    Thread.Sleep(1000);
                                }
                            }
                        }


                        if (!chunkDownloaded)
                        {
                            throw new Exception(string.Format("Unable to download chunk #{0} from file {1}.", currentChunkIndex, File.Urn));
                        }

                        File.BytesDownloaded += downloadedChunkSize;
                        RaiseOnProgressChanged();

                        currentChunkIndex++;
                    }
                    catch (Exception)
                    {
                        File.Status = FileDownloadStatus.Failed;
                        // Marks the download Failed before the outer handler raises the error
                        // event.
                        throw;
                    }

                    finished = (finished || fileSize == File.BytesDownloaded);
                }

                if (Cancelled)
                {
                    File.Status = FileDownloadStatus.Cancelled;
                    RaiseOnCancelled();
                }
                else if (finished)
                {
                    ValidateFileIntegrity(outputFile);
                    SetFileDownloadUri(outputFile);
                    File.Status = FileDownloadStatus.Completed;
                    File.Completed = DateTime.Now;
                    RaiseOnFinished();
                }


                return;
            }
            catch (WebException ex)
            {
                File.Status = FileDownloadStatus.Failed;

                //handle file not found
                HttpWebResponse response = ex.Response as HttpWebResponse;
                // Chunk errors are caught by the retry loop and become a plain Exception, so a
                // WebException here comes from the HEAD size request; a 404 there is reported as a
                // FileNotFoundException.
                if (ex.Status == WebExceptionStatus.ProtocolError && response != null && response.StatusCode == HttpStatusCode.NotFound)
                {
                    RaiseOnError(new FileNotFoundException(string.Format("The file located at '{0}' was not found.", File.Url)));
                }
                else
                {
                    RaiseOnError(ex);
                }
                return;
            }
            catch (Exception ex)
            {
                File.Status = FileDownloadStatus.Failed;
                RaiseOnError(ex);
                return;
            }
            finally
            {
                Busy = false;
            }
        }

        /// <summary>
        /// Starts at 262144 bytes and grows in 262144-byte steps until there are at most 49999
        /// blocks, then caps the result at 4194304. For 26214400000 bytes: 100000 blocks at 262144,
        /// 50000 at 524288, 33334 at 786432, so 786432 is returned.
        /// </summary>
        private static int GetBlockSize(long fileSize)
        {
            long minimumBlockSize = 262144L;

            long maximumAmountOfBlocks = (long)(Math.Ceiling((double)fileSize / minimumBlockSize));
            while (maximumAmountOfBlocks > 49999L)
            {
                minimumBlockSize += (1024 * 1024) / 4;
                maximumAmountOfBlocks = (long)(Math.Ceiling((double)fileSize / minimumBlockSize));
            }

            if (minimumBlockSize > 4194304L)
            {
                minimumBlockSize = 4194304L;
            }

            return (int)minimumBlockSize;
        }

        /// <summary>
        /// Adds the Range header through a non-public WebHeaderCollection method found by
        /// reflection, and throws if that method is absent. The same inclusive range is also sent
        /// as an x-ms-range header.
        /// </summary>
        private static HttpWebResponse GetFileChunk(Uri address, long start, long end, IWebProxy webProxyConfiguration)
        {
            MethodInfo dynMethod = typeof(WebHeaderCollection).GetMethod("AddWithoutValidate", BindingFlags.NonPublic | BindingFlags.Instance);
            if (dynMethod == null)
                throw new NullReferenceException("Could not find method AddWithoutValidate from WebHeaderCollection.");

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
            string key = "Range";
            string value = String.Format("bytes={0}-{1}", start, end);
            dynMethod.Invoke(request.Headers, new object[] { key, value });
            request.Headers.Add("x-ms-range", value);
            request.Method = "GET";
            request.Proxy = webProxyConfiguration;

            return (request.GetResponse() as HttpWebResponse);
        }

        /// <summary>
        /// Returns the response's ContentLength; an unusable response type throws instead of
        /// returning a size.
        /// </summary>
        private static long GetFileSize(Uri address, IWebProxy webProxyConfiguration)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
            request.Method = "HEAD";
            request.Proxy = webProxyConfiguration;

            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                if (response != null)
                {
                    return response.ContentLength;
                }
                throw new Exception("File size request returned null");
            }
        }
    }
}
