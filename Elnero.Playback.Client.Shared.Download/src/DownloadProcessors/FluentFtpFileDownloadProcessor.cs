/*
 * Downloads one file from an FTP server with FluentFTP into a temp file named by the download's
 * FileID under the configured temp path, resuming from whatever part of that file is already on
 * disk. DownloadFileInternal waits on the shared rate limiter, then opens a fresh client through
 * CreateClient on each pass and maps the transfer status to success, a retry-free failure
 * (HandleFailed) or a size check (HandleSkipped). The size found on disk before the transfer is
 * kept in File.BytesDownloaded, and HandleSkipped later compares it with the remote size.
 * OnProgress is the transfer callback and only logs, throttled by lastLoggedQuartile. On
 * completion the temp file is validated, then published through SetFileDownloadUri, then events
 * are raised.
 */
using System;
using System.IO;
using System.Threading;
using Elnero.Playback.Client.Shared.Download.Enumerations;
using Elnero.Playback.Client.Shared.Download.Interfaces;
using Elnero.Playback.Client.Shared.Download.Models;
using Elnero.Playback.Client.Shared.Logging;
using Elnero.Playback.Client.Shared.Communication.Ftp.FluentFtp;
using Elnero.Playback.Client.Shared.IO;
using Elnero.Playback.Shared.Clock;


namespace Elnero.Playback.Client.Shared.Download.DownloadProcessors
{
    public class FluentFtpFileDownloadProcessor : BaseFileDownloadProcessor
    {
        /// <summary>
        /// Default factory used by the short constructor; the long constructor replaces it.
        /// </summary>
        private readonly IFluentFtpClientFactory _ftpClientFactory = new FluentFtpClientFactory();

        /// <summary>
        /// Public so the timestamps written to Started and Completed can come from a supplied clock
        /// instead of the system clock.
        /// </summary>
        public IClock _clock = new SystemClock();

        /// <summary>
        /// Hides the base property with the FTP-typed download; the cast holds because both
        /// constructors only accept an FtpFileDownload.
        /// </summary>
        public new FtpFileDownload File
        {
            get
            {
                return (FtpFileDownload)base.File;
            }
        }

        public FluentFtpFileDownloadProcessor(
            FtpFileDownload download,
            IFileDownloadProcessorConfiguration config,
            IRateLimiter fileDownloadLimiters,
            ILogger logger)
            : base(download, config, fileDownloadLimiters, logger)
        {
        }

        /// <summary>
        /// Constructor that replaces every default collaborator; the file and directory managers go
        /// to the base class, which exposes them as _fileIOManager.
        /// </summary>
        public FluentFtpFileDownloadProcessor(
            FtpFileDownload download,
            IFileDownloadProcessorConfiguration config,
            IRateLimiter fileDownloadLimiters,
            ILogger logger,
            IFluentFtpClientFactory ftpClientFactory,
            IFile fileIoManager,
            IDirectory directoryIoManager,
            IClock clock)
            : base(download, config, fileDownloadLimiters, logger, fileIoManager, directoryIoManager)
        {
            _ftpClientFactory = ftpClientFactory;
            _clock = clock;
        }

        protected override void DownloadFileInternal()
        {
            try
            {
                // Downloads flagged this way are reported Completed with no transfer, integrity
                // check or download Uri.
                if (File.IsDownloadedOnlyProcessGroup)
                {
                    File.Status = FileDownloadStatus.Completed;
                    RaiseOnFinished();
                    return;
                }

                Uri tempFile = new Uri(Path.Combine(Configuration.DownloadTempPath.LocalPath, File.FileID.ToString()));
                // A leftover temp file means an earlier attempt was interrupted; its size is
                // recorded so that HandleSkipped can compare it with the remote size.
                if (_fileIOManager.Exists(tempFile))
                {
                    File.BytesDownloaded = _fileIOManager.GetSize(tempFile);
                    Logger.Info(string.Format("Resuming download for file '{0}' that had been partially downloaded. Downloaded so far: {1} bytes.", tempFile.LocalPath, File.BytesDownloaded));
                }

                File.Started = _clock.Now;
                File.Status = FileDownloadStatus.InProgress;
                RaiseOnStarted();

                bool finished = false;
                while (!finished && !Cancelled)
                {
                    // When the limiter refuses a slot, the event is never signalled, so WaitOne
                    // simply times out after one second before the loop checks Cancelled and tries
                    // again.
                    if (!FileDownloadLimiters.TryProcess(1))
                    {
                        using (var manualResetEvent = new ManualResetEvent(false))
                        {
                            manualResetEvent.WaitOne(TimeSpan.FromSeconds(1));
                        }
                        continue;
                    }


                    string ftp = File.FtpServer;
                    if (!ftp.ToLower().StartsWith("ftp://"))
                    {
                        ftp = "ftp://" + ftp;
                    }

                    // A new client is created, connected and disposed on every pass of the loop.
                    using (var client = CreateClient(ftp))
                    {
                        client.Config.EncryptionMode = FluentFTP.FtpEncryptionMode.None;
                        client.Config.DownloadDataType = FluentFTP.FtpDataType.Binary;
                        client.Config.DataConnectionType = FluentFTP.FtpDataConnectionType.PASV;
                        client.Connect();
                        try
                        {
                            // Leaving through continue disposes the client, and the while
                            // condition then ends the loop because Cancelled is set.
                            if (Cancelled) continue;

                            string remoteFile = File.FtpDirectory + "/" + File.FileName;
                            string localPath = tempFile.LocalPath;
                            // Resume mode continues an existing local file rather than overwriting
                            // it, and no checksum verification is requested from the library.
                            var status = client.DownloadFile(localPath,
                                remoteFile,
                                FluentFTP.FtpLocalExists.Resume,
                                FluentFTP.FtpVerify.None,
                                OnProgress);

                            // Only Success or an accepted skip ends the loop; a failed status
                            // always throws out of HandleFailed.
                            if (status == FluentFTP.FtpStatus.Success)
                            {
                                finished = true;
                            }
                            else if (status == FluentFTP.FtpStatus.Failed)
                            {
                                HandleFailed(client, remoteFile);
                            }
                            else //skipped
                            {
                                finished = HandleSkipped(client, remoteFile, tempFile);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Rethrown so the outer handlers mark the download Failed; the loop
                            // does not retry after an exception.
                            Logger.Error("Error downloading file from FTP", ex);
                            throw;
                        }
                    }
                }

                if (Cancelled)
                {
                    File.Status = FileDownloadStatus.Cancelled;
                    RaiseOnCancelled();
                }
                else if (finished)
                {
                    // The file is validated before its Uri is set and the download is marked
                    // Completed.
                    ValidateFileIntegrity(tempFile);
                    SetFileDownloadUri(tempFile);
                    File.Status = FileDownloadStatus.Completed;
                    File.Completed = _clock.Now;
                    RaiseOnFinished();
                }
            }
            catch (System.Net.Sockets.SocketException e)
            {
                File.Status = FileDownloadStatus.Failed;

                Logger.Error(string.Format("Error with socket code {0} downloading file {1} from FTP Server {2}", e.SocketErrorCode,File.FileName,File.FtpServer));
                // An unresolvable host is reported as a FileNotFoundException that keeps the
                // socket exception as its inner exception; other socket errors are passed on
                // unchanged.
                if(e.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound )
                {
                    Logger.Error("Ftp server " + File.FtpServer + " is not found");
                    RaiseOnError(new FileNotFoundException(e.Message, e));
                }
                else
                {
                    RaiseOnError(e);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error downloading " + File.FileName, e);
                File.Status = FileDownloadStatus.Failed;
                RaiseOnError(e);
            }
            finally
            {
                // Cleared on every exit path, including early returns and errors.
                Busy = false;
            }
        }

        /// <summary>
        /// Both branches throw: a generic exception when the remote file exists, and a
        /// FileNotFoundException when it does not.
        /// </summary>
        private void HandleFailed(FluentFTP.IFtpClient client, string remotePath)
        {
            if (client.FileExists(remotePath))
            {
                throw new Exception("Ftp download status was Failed after completion");
            }

            string message = "File " + File.FileName + " is not available on server " + File.FtpServer;
            Logger.Error(message);
            throw new FileNotFoundException(message);
        }

        /// <summary>
        /// A skip is accepted only when the size found on disk before the transfer equals the
        /// remote size and is not zero, for example 5000 local bytes against a 5000-byte remote
        /// file. A zero-byte match or any mismatch deletes the temp file, so the next attempt
        /// starts from scratch, and then throws.
        /// </summary>
        private bool HandleSkipped(FluentFTP.IFtpClient client, string remotePath, Uri tempPath)
        {
            bool ret;
            var ftpSize = client.GetFileSize(remotePath);
            if (File.BytesDownloaded == ftpSize && File.BytesDownloaded != 0)
            {
                //fluent ftp reports skip if it already downloaded the whole thing
                //this is okay, file was already there
                ret = true;
                Logger.Warn("Fluent Ftp sent back skip but the whole file is there");
            }
            else
            {
                if(_fileIOManager.Exists(tempPath))
                {
                    _fileIOManager.Delete(tempPath);
                }

                throw new Exception(string.Format("Fluent ftp sent back skip but filesize does not match, was {0} expected {1}",File.BytesDownloaded,ftpSize));
            }
            return ret;
        }

        /// <summary>
        /// With no proxy configured, the factory receives a null host and credentials and port -1.
        /// </summary>
        private FluentFTP.IFtpClient CreateClient(string server)
        {
            var ftpProxyInfo = Configuration.FtpProxyInfo;
            return _ftpClientFactory.Create(server,
                File.FtpUsername, File.FtpPassword,
                ftpProxyInfo != null ? ftpProxyInfo.Host : null,
                ftpProxyInfo != null ? ftpProxyInfo.Port : -1,
                ftpProxyInfo != null ? ftpProxyInfo.Username : null,
                ftpProxyInfo != null ? ftpProxyInfo.Password : null);
        }

        /// <summary>
        /// Runs as the transfer's progress callback; any exception is swallowed so that logging
        /// cannot abort the download.
        /// </summary>
        internal void OnProgress(FluentFTP.FtpProgress progress)
        {
            try
            {
                // Tracing from 0: progress 26 logs and stores 25; 50 does not log (50 − 25 is not
                // above 25); 51 logs and stores 50. Reaching 100 stores 100, which stops all
                // further logging. A progress of -1 logs nothing, because -1 − 0 is not above 25.
                if (lastLoggedQuartile != 100 && ((progress.Progress - lastLoggedQuartile > 25) || (progress.Progress >= 100)))  // Log about ftp downloads only in every 25 percent
                {
                    lastLoggedQuartile = ((int)progress.Progress / 25) * 25;
                    var prog = progress.Progress >= 0 ? progress.Progress.ToString() : "?";
                    Logger.Debug(string.Format("ftp download progress to {0}, {1}%, ETA {2}. {3}", progress.LocalPath, prog, progress.ETA, progress.TransferSpeedToString()));
                }
            }
            catch (Exception)
            {
                Logger.Debug("Error reporting ftp download progress");
            }
        }

        /// <summary>
        /// Kept per processor instance and never reset, so retries on the same instance do not
        /// repeat the log lines already written.
        /// </summary>
        private double lastLoggedQuartile = 0;
    }
}
