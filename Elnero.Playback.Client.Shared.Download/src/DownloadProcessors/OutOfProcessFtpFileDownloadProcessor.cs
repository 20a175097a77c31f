/*
 * Runs an FTP download by handing the transfer to a separate downloader reached over .NET Remoting
 * at a localhost TCP URL, while this process does the bookkeeping. DownloadFileInternal drives the
 * flow. It marks the file started. DownloadFile waits on the shared rate limiter, packs the file's
 * FTP details and any configured proxy into a request, and calls a remote processor from the
 * factory. Afterwards the temp file is validated and its URI set, and the status and events record
 * the outcome. The second constructor can swap the factory.
 */
using System;
using System.Threading;
using Elnero.Playback.Client.Shared.Download.Models;
using Elnero.Playback.Client.Shared.Download.Interfaces;
using Elnero.Playback.Client.Shared.IO;
using Elnero.Playback.Client.Shared.Logging;
using Elnero.Playback.Client.Shared.Communication;
using Elnero.Playback.Client.Shared.Download.Enumerations;
using Elnero.Playback.Client.Shared.Download.RemoteDownloader.Ftp;

namespace Elnero.Playback.Client.Shared.Download.DownloadProcessors
{
    public class OutOfProcessFtpFileDownloadProcessor : BaseFileDownloadProcessor
    {
        private static readonly string DownloaderUrl = "tcp://localhost:"
                                                        + (System.Configuration.ConfigurationManager.AppSettings["ftpdownloaderPort"]
                                                            ?? "9185") + "/fluentDownloader";

        public delegate IRemoteFtpFileDownloadProcessor ProcessorFactory();

        /// <summary>
        /// By default this is CreateProcessor, which returns a remoting proxy. The second
        /// constructor replaces it, so a different implementation can be plugged in.
        /// </summary>
        private ProcessorFactory _processorFactory = new ProcessorFactory(CreateProcessor);

        /// <summary>
        /// Hides the base File with the FTP-typed view. Both constructors only take an
        /// FtpFileDownload, which the cast relies on.
        /// </summary>
        public new FtpFileDownload File => (FtpFileDownload)base.File;

        public OutOfProcessFtpFileDownloadProcessor(FtpFileDownload download,
            IFileDownloadProcessorConfiguration config,
            IRateLimiter fileDownloadLimiters,
            ILogger logger)
            : base(download, config, fileDownloadLimiters, logger)
        {
        }

        public OutOfProcessFtpFileDownloadProcessor(FtpFileDownload download,
            IFileDownloadProcessorConfiguration config,
            IRateLimiter fileDownloadLimiters,
            ILogger logger,
            IFile fileIOManager,
            IDirectory directoryIOManager,
            ProcessorFactory processorFactory)
            : base(download, config, fileDownloadLimiters, logger, fileIOManager, directoryIOManager)
        {
            _processorFactory = processorFactory;
        }

        protected override void DownloadFileInternal()
        {
            try
            {
                // just stop here
                if (File.IsDownloadedOnlyProcessGroup)
                {
                    // In this case the file is reported completed at once, with no transfer, no
                    // Started time and no wait on the limiter.
                    File.Status = FileDownloadStatus.Completed;
                    RaiseOnFinished();
                    return;
                }

                File.Started = DateTime.Now;
                File.Status = FileDownloadStatus.InProgress;
                RaiseOnStarted();

                // Returns when the remote Download call returns, or earlier if cancellation ends
                // the limiter wait.
                DownloadFile();

                // Cancellation is only checked after DownloadFile returns, so a cancel during the
                // remote call takes effect here.
                if (Cancelled)
                {
                    File.Status = FileDownloadStatus.Cancelled;
                    RaiseOnCancelled();
                    return;
                }

                // Validation runs before the download URI is set, so a file that fails the check
                // throws into the catch and ends as Failed rather than Completed.
                var fileTempPath = GetFileTempDownloadPath();
                ValidateFileIntegrity(fileTempPath);
                SetFileDownloadUri(fileTempPath);

                File.Status = FileDownloadStatus.Completed;
                File.Completed = DateTime.Now;
                RaiseOnFinished();
            }
            catch (Exception ex)
            {
                // Every exception ends here, including remoting and integrity failures. It is
                // logged, the status becomes Failed and OnError is raised, and nothing is
                // rethrown.
                Logger.Error($"Error downloading file from out of process FTP", ex);
                File.Status = FileDownloadStatus.Failed;
                RaiseOnError(ex);
            }
        }

        private void PauseForDownloadLimiter()
        {
            // Asks the shared limiter for one unit every 100 ms. The loop also exits once
            // cancelled, which is why DownloadFile checks Cancelled again.
            while (!Cancelled && !FileDownloadLimiters.TryProcess(1))
            {
                Thread.Sleep(TimeSpan.FromMilliseconds(100));
            }
        }

        private void DownloadFile()
        {
            PauseForDownloadLimiter();

            if (Cancelled)
                return;

            var fileTempPath = GetFileTempDownloadPath();

            // Copies the file's FTP details into the request. Protocol.Ftps maps to
            // FtpEncryption.Ftps and any other protocol maps to plain Ftp.
            var downloadInfo = new OutOfProcessFtpFileDownload
            {
                TempPath = fileTempPath.LocalPath,
                FileID = File.FileID,
                Checksum = File.Checksum,
                FileName = File.FileName,
                BytesDownloaded = File.BytesDownloaded,
                FtpServer = File.FtpServer,
                FtpUsername = File.FtpUsername,
                FtpPassword = File.FtpPassword,
                FtpDirectory = File.FtpDirectory,
                LocalFolder = File.LocalFolder,
                Protocol = File.Protocol == Protocol.Ftps ? FtpEncryption.Ftps : FtpEncryption.Ftp
            };

            // Stays null when no proxy is configured. Otherwise the configured values are copied
            // into the remote downloader's own proxy type.
            var proxy = Configuration.FtpProxyInfo == null
                ? null
                : new RemoteDownloader.Ftp.FtpProxyInfo
                {
                    ProxyType = Configuration.FtpProxyInfo.ProxyType,
                    Host = Configuration.FtpProxyInfo.Host,
                    Port = Configuration.FtpProxyInfo.Port,
                    Username = Configuration.FtpProxyInfo.Username,
                    Password = Configuration.FtpProxyInfo.Password
                };

            // A fresh processor is obtained from the factory for each download.
            var ftpDownloader = _processorFactory();
            ftpDownloader.Download(downloadInfo, proxy);
        }

        private static IRemoteFtpFileDownloadProcessor CreateProcessor()
        {
            // Activator.GetObject builds the proxy without contacting the server, so an
            // unreachable downloader only surfaces as an exception from the Download call.
            return (IRemoteFtpFileDownloadProcessor)Activator.GetObject(
                typeof(IRemoteFtpFileDownloadProcessor),
                DownloaderUrl);
        }
    }
}
