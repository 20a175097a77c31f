/*
 * Keeps one FluentFTP client open across calls, so a remote caller can connect once and then read
 * file timestamps and filtered directory listings. Connect replaces any earlier client and sets
 * the flag that ValidateConnectionInformation checks. Disconnect or Dispose close the client and
 * clear that flag, so Connect must come first again after them. Every public method passes parsing
 * and not-found exceptions through and wraps everything else with FtpDownloaderException.Wrap.
 * Listing results become FtpFileResult entries whose Filename is the path relative to the searched
 * directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using FluentFTP;
using FluentFTP.Exceptions;
using Elnero.Playback.Client.Shared.Download.RemoteDownloader.Ftp;

namespace Elnero.Splash.Player.FtpDownloader
{
    internal class FluentFtpHelper : MarshalByRefObject, IRemoteFtpHelper, IDisposable
    {
        private readonly FtpHelperConfiguration _config;
        /// <summary>
        /// Shared by all calls. TryConnect replaces it, and disconnecting or disposing sets it to
        /// null.
        /// </summary>
        private IFtpClient _client;
        /// <summary>
        /// True only between a Connect that returned and the next Disconnect or Dispose.
        /// </summary>
        private bool _connectionInfoProvided;
        private readonly FluentFtpClientFactory _factory = new FluentFtpClientFactory();

        public FluentFtpHelper(FtpHelperConfiguration config)
        {
            _config = config;
        }

        public void Connect(string host, string userName, string password, FtpEncryption protocol)
        {
            try
            {
                TryConnect(host, userName, password, protocol);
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

        private void TryConnect(string host, string userName, string password, FtpEncryption protocol)
        {
            // Disposing the previous client first lets Connect be called again to switch server or
            // credentials without keeping the old session open.
            _client?.Dispose();
            _client = _factory.Create(host, userName, password, _config.ProxyHost, _config.ProxyPort,
                _config.ProxyUsername, _config.ProxyPassword, protocol);

            if (_config.WithExtraLogs)
            {
                Logger.Instance.Info("Connecting to FTP (" + host + ")");
            }

            _client.Connect();

            if (_config.WithExtraLogs)
            {
                Logger.Instance.Info("Connected to FTP successfully");
            }

            // Set only after Connect returns, so a connection attempt that throws does not set the
            // flag.
            _connectionInfoProvided = true;
        }

        private void ValidateConnectionInformation()
        {
            if (!_connectionInfoProvided)
            {
                throw new Exception("Connection information were not provided. Use Connect() before calling this method.");
            }
        }

        public DateTime? GetFileLastModifiedDateTime(string fileName)
        {
            try
            {
                return TryGetFileLastModifiedDateTime(fileName);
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

        private DateTime? TryGetFileLastModifiedDateTime(string fileName)
        {
            // Kept outside the inner try, so a call made before Connect still throws instead of
            // returning null like a lookup failure.
            ValidateConnectionInformation();
            try
            {
                // Any exception from the lookup yields null rather than an error.
                return _client.GetModifiedTime(fileName);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public IEnumerable<FtpFileResult> GetFilesWithLastModifiedDateBulk(string directory, bool recursive, IList<string> fileSearch)
        {
            // Compiles each pattern into a Regex, and a null list stays null, which means no
            // filter. An invalid pattern throws from the Regex constructor here, before the
            // wrapping overload is entered, so that error is not wrapped.
            return GetFilesWithLastModifiedDateBulk(directory, recursive,
                fileSearch?.Select(s => new Regex(s)).ToList());
        }
        
        public IEnumerable<FtpFileResult> GetFilesWithLastModifiedDateBulk(string directory, bool recursive, List<Regex> fileSearch)
        {
            try
            {
                return TryGetFilesWithLastModifiedDateBulk(directory, recursive, fileSearch);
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

        private IEnumerable<FtpFileResult> TryGetFilesWithLastModifiedDateBulk(string directory, bool recursive,
            List<Regex> fileSearch)
        {
            try
            {
                ValidateConnectionInformation();
                FtpListOption option = FtpListOption.Auto;
                // The parser setting is stored on the shared client and stays in effect for later
                // calls.
                _client.Config.ListingParser = FtpParser.Machine; // Because of a bug in the Auto parser.
                if (recursive)
                {
                    option |= FtpListOption.Recursive;
                }


                if (_config.UseModify)
                {
                    option |= FtpListOption.Modify;
                }

                if (_config.WithExtraLogs)
                {
                    Logger.Instance.Info($"Check existance of directory {directory}");
                }

                // Checking first turns a missing directory into FluentTargetNotFoundException,
                // which the catches below do not handle, so it reaches the caller unwrapped.
                if (!_client.DirectoryExists(directory))
                {
                    throw new FluentTargetNotFoundException($"Directory {directory} not found");
                }
                if (_config.WithExtraLogs)
                {
                    Logger.Instance.Info($"Read content of directory {directory} with option {option}");
                }

                var listing = _client.GetListing(directory, option);

                if (_config.WithExtraLogs)
                {
                    Logger.Instance.Info($"Read  {listing.Length} files ");
                }

                var entries = new List<FtpFileResult>();
                foreach (var list in listing)
                {
                    if (_config.WithExtraLogs)
                    {
                        Logger.Instance.Info($"read path '{list.Name}' is file '{list.Type == FtpObjectType.File}'");
                    }

                    if (list.Type == FtpObjectType.File)
                    {
                        // A null list gives false here because a lifted comparison with null is
                        // false. So a null or empty list selects every file and marks none as
                        // forward-and-play.
                        var forwardAndMatch = fileSearch?.Count > 0;
                        var selectFile = !forwardAndMatch;
                        if (!selectFile)
                        {
                            // Patterns are OR-ed against the name only. With patterns "\.mp4$" and
                            // "\.jpg$", a file named "a.jpg" is selected through the second one.
                            foreach (var regex in fileSearch)
                            {
                                selectFile |= regex.IsMatch(list.Name);
                            }
                        }

                        if (selectFile)
                        {
                            // Strips the searched directory from the front, so directory "/media"
                            // and full name "/media/sub/a.mp4" give "/sub/a.mp4". This relies on
                            // FullName starting with the directory string exactly as passed.
                            var directoryName =
                                list.FullName.Remove(0,
                                    directory.Length);
                            entries.Add(new FtpFileResult()
                            {
                                Filename = directoryName,
                                Path = list.FullName,
                                Timestamp = list.Modified,
                                UsePreciseCheck = true,
                                IsForwardAndPlayFile = forwardAndMatch
                            });
                        }
                    }
                }

                return entries;
            }
            catch (FtpCommandException ftpError)
            {
                // A 450 reply (requested file action not taken) is reported as not-found. Other
                // command errors are rethrown and then wrapped by the public overload.
                if (ftpError.CompletionCode == "450")
                {
                    throw new FluentTargetNotFoundException(ftpError.Message);
                }

                throw;
            }
            catch (FtpListParseException ftpParseError)
            {
                // Listing parse failures become FluentFtpParsingException, so they pass through
                // the public wrapper unwrapped.
                throw new FluentFtpParsingException(ftpParseError.Message);
            }
        }

        public void Dispose()
        {
            try
            {
                TryDispose();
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

        private void TryDispose()
        {
            _client?.Dispose();
            _client = null;
            _connectionInfoProvided = false;
        }

        public void Disconnect()
        {
            try
            {
                TryDisconnect();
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

        /// <summary>
        /// Unlike TryDispose, this sends a disconnect to the server before disposing. Both leave
        /// the helper needing a new Connect.
        /// </summary>
        private void TryDisconnect()
        {
            _client?.Disconnect();
            _client?.Dispose();
            _client = null;
            _connectionInfoProvided = false;
        }
    }
}
