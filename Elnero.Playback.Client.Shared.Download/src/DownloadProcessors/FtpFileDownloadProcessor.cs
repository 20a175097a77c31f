/*
 * Downloads a file over FTP or FTPS with a single RETR request and appends it to a temp file named
 * after the FileID. An existing temp file resumes the download at its exact byte size through
 * ContentOffset. The response stream is copied in ChunkSize buffers until it ends or the download
 * is cancelled. The outer loop only repeats while the rate limiter refuses. A finished file is
 * hash-checked and moved into place. A 550 reply is reported as a FileNotFoundException, and every
 * other failure passes its own exception to OnError.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using Elnero.Playback.Client.Shared.Download.DownloadProcessors;
using Elnero.Playback.Client.Shared.Download.Enumerations;
using Elnero.Playback.Client.Shared.Download.Interfaces;
using Elnero.Playback.Client.Shared.Download.Models;
using Elnero.Playback.Client.Shared.IO;
using Elnero.Playback.Client.Shared.Logging;
using File = Elnero.Playback.Client.Shared.IO.File;

namespace Elnero.Playback.Client.Shared.Download.DownloadProcessors
{
    internal class FtpFileDownloadProcessor : BaseFileDownloadProcessor
    {
        #region Properties

        /// <summary>
        /// Typed view of the base File. The constructor only accepts an FtpFileDownload, so the
        /// cast holds.
        /// </summary>
        public new FtpFileDownload File { get { return (FtpFileDownload) base.File; } }    

        #endregion

        #region Constructor

        public FtpFileDownloadProcessor(FtpFileDownload download, IFileDownloadProcessorConfiguration config,
            IRateLimiter fileDownloadLimiters, ILogger logger) : base(download, config, fileDownloadLimiters, logger) { }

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
                // Unlike chunked resume, this keeps every byte already on disk and continues from
                // the exact file size.
                if (Elnero.Playback.Client.Shared.IO.File.Exists(tempPath))
                {
                    File.BytesDownloaded = Elnero.Playback.Client.Shared.IO.File.GetSize(tempPath);
                    Logger.Info(string.Format("Resuming download for file '{0}' that had been partially downloaded. Downloaded so far: {1} bytes.",
                        tempPath.LocalPath, File.BytesDownloaded));
                }

                File.Started = DateTime.Now;
                File.Status = FileDownloadStatus.InProgress;
                RaiseOnStarted();

                var endOfFile = false;
                // One request completes the transfer, because endOfFile is set right after it. The
                // loop runs again only after a rate-limiter refusal.
                while (!endOfFile && !Cancelled)
                {
                    if (!FileDownloadLimiters.TryProcess(1))
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(1));
                        continue;
                    }

                    var url = File.FtpServer;
                    if (!url.ToLower().StartsWith("ftp://"))
                    {
                        url = "ftp://" + url;
                    }

                    // Server, directory and file name are joined with single slashes and no
                    // escaping.
                    var ftpRequest = (FtpWebRequest) WebRequest.Create(url + "/" + File.FtpDirectory + "/" + File.FileName);
                    ftpRequest.Credentials = new NetworkCredential(File.FtpUsername, File.FtpPassword);

                    ftpRequest.UseBinary = true;
                    ftpRequest.UsePassive = true;
                    ftpRequest.KeepAlive = false;
                    // TLS is used only when the protocol is Ftps.
                    ftpRequest.EnableSsl = File.Protocol == Communication.Protocol.Ftps;
                    ftpRequest.Method = "RETR";
                    ftpRequest.Proxy = null;
                    // The server is asked to start sending at the byte count already on disk,
                    // which makes resume work.
                    ftpRequest.ContentOffset = File.BytesDownloaded;

                    using (var response = (FtpWebResponse) ftpRequest.GetResponse())
                    {
                        if (response != null)
                        {
                            using (var stream = response.GetResponseStream())
                            {
                                if (stream != null)
                                {
                                    // Append mode creates a missing file and writes at its end.
                                    // That matches the server offset, because BytesDownloaded came
                                    // from the same file's size.
                                    using (var fileStream = new FileStream(tempPath.LocalPath, FileMode.Append))
                                    {
                                        // ChunkSize only sets the buffer length here. Read may
                                        // return fewer bytes, and 0 means the stream has ended.
                                        var buffer = new byte[Configuration.ChunkSize];
                                        var bytesRead = stream.Read(buffer, 0, buffer.Length);
                                        try
                                        {
                                            // Cancellation is checked per buffer, and stopping
                                            // mid-stream leaves a partial file that a later run
                                            // resumes from.
                                            while (bytesRead > 0 && !Cancelled)
                                            {
                                                fileStream.Write(buffer, 0, bytesRead);
                                                File.BytesDownloaded += bytesRead;
                                                bytesRead = stream.Read(buffer, 0, buffer.Length);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.Error("Error downloading file from FTP", ex);
                                            throw;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Set even after a cancel or a null stream. The Cancelled check below takes
                    // precedence over it.
                    endOfFile = true;
                }

                if (Cancelled)
                {
                    File.Status = FileDownloadStatus.Cancelled;
                    RaiseOnCancelled();
                }
                else if (endOfFile)
                {
                    ValidateFileIntegrity(tempPath);
                    SetFileDownloadUri(tempPath);

                    File.Status = FileDownloadStatus.Completed;
                    File.Completed = DateTime.Now;
                    RaiseOnFinished();
                }
            }
            catch (WebException ex)
            {
                // Any WebException, whether from the request, the response or a read, marks the
                // download Failed before it is logged.
                File.Status = FileDownloadStatus.Failed;

                // Need to do this b/c FtpStatusCode.ActionNotTakenFileUnavailable falls into the Permanent negative ftp error codes,
                // which according to http://msdn.microsoft.com/en-us/library/x827s98z.aspx states the end the session, when
                // in truth it means the file is not available for download and will not be until new build is created

                Logger.Error(string.Format("Error with status code {0:G} downloading file {1} from FTP Server {2}", ex.Status, File.FileName, File.FtpServer));

                var ftpResponse = ex.Response as FtpWebResponse;
                if (ftpResponse != null && ftpResponse.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)        // 550 - Requested action not taken. File unavailable (e.g., file not found, no access).
                {
                    Logger.Error("File " + File.FileName + " is not available on server " + File.FtpServer + " ");
                    RaiseOnError(new FileNotFoundException()); // If file is not available, it means we have to retry the build and the build is not yet available
                }
                else
                {
                    // All other FTP errors pass the original WebException to subscribers.
                    RaiseOnError(ex);
                }
            }
            catch (Exception ex)
            {
                // Covers non-web failures, including a hash mismatch thrown by
                // ValidateFileIntegrity.
                File.Status = FileDownloadStatus.Failed;
                RaiseOnError(ex);
            }
            finally
            {
                // Cleared on every exit path, including the early return for group-only files.
                Busy = false;
            }
        }
        #endregion
    }
}
