/*
 * Downloads one remote FTP file to a local temporary path, for a caller that may sit in another
 * application domain. Download applies the exception policy, TryDownload clears the temp file and
 * runs the transfer, and CreateClient builds the connection from the download's server,
 * credentials and optional proxy. HandleFailed turns a failed status into an exception that tells
 * a missing remote file apart from other failures.
 */
using System;
using System.IO;
using FluentFTP;
using Elnero.Playback.Client.Shared.Download.RemoteDownloader.Ftp;

namespace Elnero.Splash.Player.FtpDownloader
{
    public class FluentFtpFileDownloadProcessor : MarshalByRefObject, IRemoteFtpFileDownloadProcessor
    {
        private readonly FluentFtpClientFactory _ftpClientFactory = new FluentFtpClientFactory();
        
        /// <summary>
        /// Parsing and not-found exceptions escape unchanged so callers can react to them by type;
        /// any other exception goes through FtpDownloaderException.Wrap before being rethrown.
        /// </summary>
        public void Download(OutOfProcessFtpFileDownload download, FtpProxyInfo proxy)
        {
            try
            {
                TryDownload(download, proxy);
            }
            catch (FluentFtpParsingException)
            {
                throw;
            }
            catch (FluentTargetNotFoundException)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw FtpDownloaderException.Wrap(exception);
            }
        }

        private void TryDownload(OutOfProcessFtpFileDownload download, FtpProxyInfo proxy)
        {
            // Deleting an existing file first means the Resume mode below only continues bytes
            // written in this call, never a partial file left by an earlier one.
            string tempPath = download.TempPath;
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }

            var success = false;

            // Each pass either sets success or throws, because HandleFailed throws on every path.
            while (!success)
            {
                using (IFtpClient ftpClient = CreateClient(download, proxy, download.Protocol))
                {
                    ftpClient.Config.DownloadDataType = FtpDataType.Binary;
                    ftpClient.Config.DataConnectionType = FtpDataConnectionType.PASV;

                    ftpClient.Connect();
                    try
                    {
                        // For example, directory "/media" and file "a.mp4" give "/media/a.mp4".
                        var remoteFilePath = download.FtpDirectory + "/" + download.FileName;
                        var status = ftpClient.DownloadFile(tempPath,
                            remoteFilePath, FtpLocalExists.Resume, FtpVerify.None);
                        if (status == FtpStatus.Success)
                        {
                            success = true;
                        }
                        else if (status == FtpStatus.Failed)
                        {
                            HandleFailed(ftpClient, remoteFilePath);
                        }
                        else // is skipped => success?
                        {
                            success = true;
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// A file that still exists on the server gives a plain exception, which Download wraps. A
        /// missing file gives FluentTargetNotFoundException, which Download lets through.
        /// </summary>
        private void HandleFailed(IFtpClient client, string remotePath)
        {
            if (client.FileExists(remotePath))
            {
                throw new Exception("Ftp download status was Failed after completion");
            }

            throw new FluentTargetNotFoundException("File  is not available on server ");
        }
        
        private IFtpClient CreateClient(OutOfProcessFtpFileDownload download, FtpProxyInfo proxy,
            FtpEncryption protocol)
        {
            var host = download.FtpServer;
            if (!host.ToLower().StartsWith("ftp://"))
                host = "ftp://" + host;

            // Without a proxy, the factory receives null proxy host and credentials and a port of
            // -1.
            return _ftpClientFactory.Create(host,
                download.FtpUsername, 
                download.FtpPassword,
                proxy?.Host, proxy?.Port ?? -1,
                proxy?.Username, proxy?.Password,
                protocol);
        }

    }
}
