/*
 * Downloads a file from a cloud extender over TCP in fixed-size chunks, one request per chunk, and
 * appends each chunk to a temp file named after the FileID. An existing temp file resumes the
 * download from its last whole chunk. Each pass waits on the rate limiter, sends a FileRequest
 * through a RequestDispatcher and appends the returned bytes. The loop ends on StreamCompleted, on
 * LastChunk or on cancellation. A finished file is hash-checked and moved into place before
 * Completed is reported.
 */
using System;
using System.IO;
using System.Threading;
using Elnero.Playback.Client.Shared.Communication.Tcp;
using Elnero.Playback.Client.Shared.Download.DownloadProcessors;
using Elnero.Playback.Client.Shared.Download.Enumerations;
using Elnero.Playback.Client.Shared.Download.Extensions;
using Elnero.Playback.Client.Shared.Download.Interfaces;
using Elnero.Playback.Client.Shared.Download.Models;
using Elnero.Playback.Client.Shared.IO;
using Elnero.Playback.Client.Shared.Logging;
using Agatha.Common;
using TorroRen.Common;
using File = Elnero.Playback.Client.Shared.IO.File;

namespace Elnero.Playback.Client.Shared.Download.DownloadProcessors
{
    internal sealed class CloudExtenderFileDownloadProcessor<T> : BaseFileDownloadProcessor where T : FileDownload
    {
        #region Properties

        /// <summary>
        /// Typed view of the base File. The cast cannot fail because the constructor only accepts a
        /// T.
        /// </summary>
        public new T File { get { return (T) base.File; } }

        #endregion

        #region Constructor

        public CloudExtenderFileDownloadProcessor(T download, IFileDownloadProcessorConfiguration config, 
            IRateLimiter fileDownloadLimiters, ILogger logger) : base(download, config, fileDownloadLimiters, logger)
        {
        }

        #endregion

        #region Processor Download Methods

        protected override void DownloadFileInternal()
        {
            try
            {
                // If the file that is being downloaded doesn't need to be downloaded, flag as completed and raise OnFinished 
                // event since base rule is no processing has to be done to this file and can be downloaded from the group
                if (File.IsDownloadedOnlyProcessGroup)
                {
                    File.Status = FileDownloadStatus.Completed;
                    RaiseOnFinished();
                    return;
                }

                var tempPath = new Uri(Path.Combine(Configuration.DownloadTempPath.LocalPath, File.FileID.ToString()));

                var currentChunkIndex = 0;

                // Resume rounds down to whole chunks, so a trailing partial chunk is fetched again
                // and written over. For example, with a ChunkSize of 1,048,576 and 2,500,000 bytes
                // on disk, the chunk index is 2 and BytesDownloaded becomes 2,097,152.
                if (Elnero.Playback.Client.Shared.IO.File.Exists(tempPath))
                {
                    var currentSize = Elnero.Playback.Client.Shared.IO.File.GetSize(tempPath);
                    currentChunkIndex = (int)(currentSize / Configuration.ChunkSize);
                    Logger.Info(string.Format("Resuming download for file '{0}' that had been partially downloaded. Downloaded so far: {1} bytes. Resuming from Chunk Index {2}.",
                        tempPath.LocalPath, currentSize, currentChunkIndex));
                    // The cast to long makes the multiplication 64-bit, so large files do not
                    // overflow an int product.
                    File.BytesDownloaded = (long)currentChunkIndex * Configuration.ChunkSize;
                }

                File.Started = DateTime.Now;
                File.Status = FileDownloadStatus.InProgress;
                RaiseOnStarted();

                bool endOfFile = false;
                while (!endOfFile && !Cancelled)
                {
                    // A refusal is not a failure. The loop sleeps one second and asks again
                    // without sending anything.
                    if (!FileDownloadLimiters.TryProcess(1))
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(1));
                        continue;
                    }

                    try
                    {
                        FileRequest request = GenerateFileRequest(tempPath, currentChunkIndex);

                        // A new TCP connection is opened for each chunk and disposed after its
                        // response.
                        using (var destination = new RequestProcessorTcpAgent(Configuration.CloudExtenderIP, Configuration.CloudExtenderPort))
                        {
                            using (var dispatcher = new RequestDispatcher(destination))
                            {
                                dispatcher.Add(request);
                                var response = dispatcher.Get<FileResponse>();

                                if (response == null)
                                {
                                    throw new Exception("Response from server is null");
                                }

                                if (response.HasError)
                                {
                                    throw new Exception(response.Exception.Message);
                                }

                                // The server signals completion without data. The continue
                                // re-checks the loop condition, which now exits.
                                if (response.StreamCompleted)
                                {
                                    endOfFile = true;
                                    continue;
                                }

                                // A response with no error, no completion flag and no bytes is
                                // treated as the file being absent on the extender.
                                if (response.Bytes != null)
                                {
                                    using (var source = new MemoryStream(response.Bytes))
                                    {
                                        // The append receives the current offset and the response
                                        // length, so a resumed download writes where the
                                        // rounded-down BytesDownloaded points.
                                        source.AppendToFile(File.BytesDownloaded, response.Length, tempPath.LocalPath);
                                    }
                                    // The byte count and the chunk index advance together, so for
                                    // full chunks the index stays equal to BytesDownloaded divided
                                    // by ChunkSize.
                                    File.BytesDownloaded += response.Length;
                                    currentChunkIndex++;
                                    endOfFile = response.LastChunk;
                                }
                                else
                                {
                                    throw new FileNotFoundException("The file '" + File.Urn + "' was not found on the Cloud Extender.");
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Marks the download Failed and rethrows to the outer catch, which raises
                        // OnError. Unless DoNotRetry is set, the partial temp file is kept for a
                        // later resume.
                        File.Status = FileDownloadStatus.Failed;
                        throw;
                    }
                }

                // Cancellation is checked first, so a cancel that lands on the last chunk reports
                // Cancelled, skips validation and leaves the temp file in place.
                if (Cancelled)
                {
                    File.Status = FileDownloadStatus.Cancelled;
                    RaiseOnCancelled();
                }
                else if (endOfFile)
                {
                    // The hash is validated before the move, so a mismatch deletes the temp file
                    // and ends up in the outer catch as Failed.
                    ValidateFileIntegrity(tempPath);
                    SetFileDownloadUri(tempPath);

                    File.Status = FileDownloadStatus.Completed;
                    File.Completed = DateTime.Now;
                    RaiseOnFinished();
                }
            }
            catch (Exception ex)
            {
                File.Status = FileDownloadStatus.Failed;
                RaiseOnError(ex);
            }
            finally
            {
                // Runs on every path, including the early return for group-only files, so Start
                // can be called again.
                Busy = false;
            }
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Only an HttpFileDownload carries a source URL. Any other download type is requested with
        /// a null SourceUri, leaving the extender to locate the file by FileID and URN.
        /// </summary>
        private FileRequest GenerateFileRequest(Uri tempPath, int currentChunkIndex)
        {
            var httpFile = File as HttpFileDownload;
            if (httpFile != null)
            {
                return new FileRequest
                {
                    FileID = httpFile.FileID,
                    URN = httpFile.Urn,
                    ChunkSize = Configuration.ChunkSize,
                    SourceUri = httpFile.Url,
                    TempUri = tempPath,
                    FileType =  GetFileTypeFromFile(),
                    ChunkIndex = currentChunkIndex,
                    Checksum = httpFile.Checksum
                };
            }

            return new FileRequest
            {
                FileID = File.FileID,
                URN = File.Urn,
                ChunkSize = Configuration.ChunkSize,
                SourceUri = null,
                TempUri = tempPath,
                FileType = GetFileTypeFromFile(),
                ChunkIndex = currentChunkIndex,
                Checksum = File.Checksum
            };

        }

        private TorroRen.Common.FileType GetFileTypeFromFile()
        {
            // Maps Update to Update and every other file type to Media.
            return File.FileType == Enumerations.FileType.Update ? TorroRen.Common.FileType.Update : TorroRen.Common.FileType.Media;
        }

        #endregion
    }
}
