/*
 * Common base for updaters that download a zipped package, unpack it, optionally validate it, and
 * move it into a version-named folder under a target folder. Update starts one background thread
 * that runs UpdateInternal, which walks _progress through Downloading, Unpacking, Validating,
 * Finalising and Complete. Download hands the file to the shared download service and blocks on a
 * reset event, which the constructor's handlers signal when that same file finishes or fails.
 * Subclasses supply the target folder, file name, source URI, whether to validate, and what to do
 * on success or failure. A failure resets progress so that a later Update call can retry.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security;
using System.Threading;
using Elnero.Playback.Client.Shared.Download.EventArgs;
using Elnero.Playback.Client.Shared.Download.Enumerations;
using Elnero.Playback.Client.Shared.Download.Models;
using Elnero.Playback.Client.Shared.Extensions;
using Elnero.Playback.Client.Shared.Logging;
using ICSharpCode.SharpZipLib.Zip;
using TorroRen;
using TorroRen.Environment;
using TorroRen.ServiceStack;
using Directory = Elnero.Playback.Client.Shared.IO.Directory;
using File = Elnero.Playback.Client.Shared.IO.File;

namespace Player.Core.Services.Deployment.Updaters
{
    internal abstract class BaseUpdater
    {
        protected static readonly ILogger Logger =
            LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Stage of the current run. NotStarted is the only value from which Update starts a
        /// thread, and UpdateInternal resets it to NotStarted after any failure.
        /// </summary>
        protected UpdateProgress _progress;
        protected Thread _threadUpdate;

        /// <summary>
        /// Set by Stop. Once true, Update starts no new run, and Download stops waiting within
        /// about one second.
        /// </summary>
        protected bool _stopping = false;

        protected BaseUpdater()
        {
            // The event's file is compared by reference with the download created in Download, so
            // events for any other file are ignored. The flag is set before the event is
            // signalled, so the wait loop sees it on its next check.
            ServiceManager.DownloadService.OnFileDownloaded += (s, e) =>
                                                                   {
                                                                       if (e.File == _downloadFile)
                                                                       {
                                                                           _downloadFinished = true;
                                                                           _downloadReset.Set();
                                                                       }
                                                                   };

            ServiceManager.DownloadService.OnFileDownloadFailed += (s, e) =>
                                                                       {
                                                                           if (e.File == _downloadFile)
                                                                           {
                                                                               _downloadFailed = true;
                                                                               _downloadReset.Set();
                                                                           }
                                                                       };
        }

        protected abstract bool PerformValidation { get; }

        protected abstract string TargetFolder { get; }

        protected abstract FileType UpdateFileType { get; }

        /// <summary>
        /// The trailing slash is trimmed so that subclasses can append paths that begin with a
        /// slash.
        /// </summary>
        protected static string StorageStaticFilesUrl
        {
            get { return ServiceManager.ConfigurationService.GetValue("Elnero.Splash.Player.AzureStorage", "DownloadService.StorageStaticFilesUrl", "").TrimTrailingSlash(); }
        }

        protected static string StorageUrl
        {
            get { return ServiceManager.ConfigurationService.GetValue("Elnero.Splash.Player.AzureStorage", "DownloadService.StorageUrl", "").TrimTrailingSlash(); }
        }

        private HttpFileDownload _downloadFile;
        private ManualResetEvent _downloadReset;
        
        private bool _downloadFinished;
        private bool _downloadFailed;

        public void Stop()
        {
            _stopping = true;
        }

        /// <summary>
        /// The URI and file name are computed on the caller's thread, so an exception from
        /// GetUpdateFileUri reaches the caller rather than OnUpdateFailed. A run starts only from
        /// NotStarted, with no live update thread and Stop not called; otherwise the request is
        /// only logged.
        /// </summary>
        public virtual void Update(Version requestedVersion)
        {
            Uri updateFileUri = GetUpdateFileUri(requestedVersion);
            string fileName = GenerateFileName(requestedVersion);

            if (_progress == UpdateProgress.NotStarted &&
                (_threadUpdate == null || _threadUpdate.IsAlive == false) && !_stopping)
            {
                _threadUpdate = new Thread(ts =>
                {
                    Elnero.Playback.Client.Shared.Threading.ThreadStart(() => UpdateInternal(TargetFolder, requestedVersion, fileName, updateFileUri));
                })
                {
                    IsBackground = true,
                    Name = "threadDownloadUpdateQueue"
                };
                _threadUpdate.Start();
            }
            else
            {
                Logger.DebugFormat("Update operation already in progress [{0}]", _progress);
            }
        }

        protected abstract string GenerateFileName(Version requestedVersion);

        protected abstract Uri GetUpdateFileUri(Version requestedVersion);

        /// <summary>
        /// Each stage runs only if _progress holds its value, and then advances it, so the stages
        /// run in the order download, unpack, validate, finalise. Any exception goes to
        /// OnUpdateFailed and resets progress. The finally block removes the temporary unpack
        /// folder and download file however the run ends.
        /// </summary>
        private void UpdateInternal(string parentFolder, Version requestedVersion, string fileName, Uri updateFileUri)
        {
            // The unpack folder is created directly inside the target folder, beside the
            // version-named folder that Finalise later moves it to.
            var tempBinaryPath = Path.Combine(parentFolder, Guid.NewGuid().ToString());
            Uri tempDownloadPathUri = null;
            try
            {
                if (_progress == UpdateProgress.NotStarted)
                {
                    Logger.Debug("Starting update");
                    _progress = UpdateProgress.Downloading;
                }

                var tempDownloadPathGuid = Guid.NewGuid();
                // The download goes to a fresh GUID-named file in the temp directory, and the same
                // GUID is passed to Download as the file ID.
                tempDownloadPathUri = new Uri(Path.Combine(Paths.TempDirectory, tempDownloadPathGuid.ToString()));
                if (_progress == UpdateProgress.Downloading)
                {
                    Logger.Debug("Downloading update");
                    Download(tempDownloadPathGuid, fileName, tempDownloadPathUri, updateFileUri);
                    Logger.DebugFormat("Update package downloaded to [{0}]", tempDownloadPathUri.LocalPath);
                    _progress = UpdateProgress.Unpacking;
                }

                if (_progress == UpdateProgress.Unpacking)
                {
                    Logger.Debug("Unpacking update");
                    Unzip(tempDownloadPathUri, tempBinaryPath);
                    Logger.DebugFormat("Unpacked update to [{0}]", tempBinaryPath); 
                    _progress = UpdateProgress.Validating;
                }

                Version newVersion = null;
                if (_progress == UpdateProgress.Validating)
                {
                    if(PerformValidation)
                    {
                        Logger.Debug("Validating update");
                        newVersion = Validate(tempBinaryPath);
                    }
                    else
                    {
                        newVersion = requestedVersion;
                    }
                    _progress = UpdateProgress.Finalising;
                }

                string pathToUpdate = null;
                if (_progress == UpdateProgress.Finalising)
                {
                    Logger.Debug("Finalising update");
                    pathToUpdate = Finalise(tempBinaryPath, parentFolder, newVersion);
                    _progress = UpdateProgress.Complete;
                }

                // If this throws, as PlayerUpdater can, the catch below reports the failure and
                // resets progress from Complete back to NotStarted.
                OnUpdateInstalled(newVersion, pathToUpdate);
            }
            catch (Exception e)
            {
                OnUpdateFailed(e);

                //Allow update to reattempt at a later stage
                _progress = UpdateProgress.NotStarted;
            }
            finally
            {
                // After a successful Finalise the unpack folder has already been moved, so this
                // delete only does work for runs that failed before that point.
                if (Directory.Exists(tempBinaryPath))
                {
                    try
                    {
                        Directory.Delete(tempBinaryPath, true);
                    }
                    catch (Exception e)
                    {
                        Logger.Warn("Failed to delete temporary binary directory [" + tempBinaryPath + "]", e);
                    }
                }

                if (tempDownloadPathUri != null && System.IO.File.Exists(tempDownloadPathUri.LocalPath))
                {
                    try
                    {
                        System.IO.File.Delete(tempDownloadPathUri.LocalPath);
                    }
                    catch (Exception e)
                    {
                        Logger.Warn("Failed to delete temporary download file [" + tempDownloadPathUri.LocalPath + "]", e);
                    }
                }
            }
        }

        protected abstract void OnUpdateInstalled(Version v, string path);

        protected abstract void OnUpdateFailed(Exception e);

        /// <summary>
        /// Waits in one-second slices at most 60 * 60 = 3600 times, which is about one hour, and
        /// leaves early when the file finishes, fails or Stop is called. A failure, or ending
        /// without completion because of a timeout or a stop, becomes an exception, so
        /// UpdateInternal treats the run as failed.
        /// </summary>
        private void Download(Guid fileID, string urn, Uri downloadPath, Uri updateFileUri)
        {
            Logger.DebugFormat("Downloading upgrade file '{0}'.", urn);

            _downloadFile = new HttpFileDownload(fileID, urn, downloadPath, FileDownloadPriority.Critical, UpdateFileType, updateFileUri)
            {
                DoNotRetry = false
            };
            // The event and both flags are reset before DownloadFile is called, so a completion
            // raised straight away is still seen by the loop.
            _downloadReset = new ManualResetEvent(false);
            _downloadFinished = false;
            _downloadFailed = false;

            ServiceManager.DownloadService.DownloadFile(_downloadFile);

            for (var count = 0; !_stopping && !_downloadFinished && !_downloadFailed && count < 60 * 60; ++count)
            {
                _downloadReset.WaitOne(TimeSpan.FromSeconds(1), false);
            }
            if (_downloadFailed)
                throw new Exception("The update download failed.");

            if (!_downloadFinished)
                throw new Exception(string.Format("The update download timed out or was aborted after [{0}] seconds.", 60 * 60)); 
        }

        /// <summary>
        /// Reads the archive as a stream and writes each file entry beneath tempBinaryPath,
        /// creating parent directories as needed. An entry whose resolved path falls outside that
        /// folder raises InvalidDataException before it is written, which fails the whole run.
        /// </summary>
        protected static void Unzip(Uri downloadPath, string tempBinaryPath)
        {
            Stream stream = null;
            try
            {
                Logger.DebugFormat("Unpacking files from {0}", downloadPath);
                stream = File.OpenRead(downloadPath);
                Logger.DebugFormat("ZipStream created from {0}", downloadPath);
                var basePath = Path.GetFullPath(tempBinaryPath);
                var basePrefix = basePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var pathComparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                using (var zipStream = new ZipInputStream(stream))
                {
                    ZipEntry zipEntry;
                    while ((zipEntry = zipStream.GetNextEntry()) != null)
                    {
                        // Example: with base /tmp/abc, the entry bin/a.dll resolves to
                        // /tmp/abc/bin/a.dll and passes the prefix test, while ../x resolves to
                        // /tmp/x and is rejected. An entry resolving to the base folder itself
                        // passes the equality test. With backslash separators the comparison
                        // ignores case.
                        var destPath = Path.GetFullPath(Path.Combine(basePath, zipEntry.Name));
                        if (!destPath.StartsWith(basePrefix, pathComparison) &&
                            !string.Equals(destPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), basePrefix.TrimEnd(Path.DirectorySeparatorChar), pathComparison))
                        {
                            throw new InvalidDataException(string.Format("The package entry [{0}] points outside the unpack folder.", zipEntry.Name));
                        }

                        var destUri = new Uri(destPath);

                        var directoryName = Path.GetDirectoryName(destUri.LocalPath);
                        if (!string.IsNullOrEmpty(directoryName) && !Directory.Exists(directoryName))
                        {
                            Directory.Create(directoryName);
                        }

                        if (zipEntry.IsFile)
                        {
                            Logger.DebugFormat("Unpacking file [{0}]", zipEntry.Name);
                            using (var fileStream = File.OpenWrite(destUri, false))
                            {
                                long bytesProcessed = zipEntry.Size;
                                // The buffer is sized to the declared entry size, or 4096 bytes
                                // when the size is unknown (negative). A zero-size entry gets an
                                // empty buffer, so Read returns 0 at once and an empty file is
                                // written.
                                var bytes = new byte[bytesProcessed < 0 ? 4096 : bytesProcessed];
                                while (true)
                                {
                                    bytesProcessed = zipStream.Read(bytes, 0, bytes.Length);
                                    if (bytesProcessed <= 0)
                                        break;

                                    fileStream.Write(bytes, 0, (int) bytesProcessed);
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
        }

        protected Version Validate(string tempBinaryPath)
        {
            //  Validate the newly downloaded update
            var validator = new Validator(tempBinaryPath);
            try
            {
                var version = validator.Initialise();
                if (version > Application.APIVersion)
                {
                    validator.Validate();
                    return version;
                }
                else
                {
                    throw new Exception(string.Format("The newly downloaded package [{0}] is the same or old than the current version [{1}]", version, Application.APIVersion));
                }
              
            }
            catch (SecurityException se)
            {
                Logger.Error("Validation of the update failed. One or more binaries failed code-sign verification.", se);
                throw;
            }
            catch (Exception e)
            {
                Logger.Error("Validation of the update failed for an unexpected reason.", e);
                throw;
            }
            finally
            {
                validator.Close();
            }
        }

        /// <summary>
        /// Moves the unpack folder to destFolder/newVersion and returns that path, first deleting
        /// any folder already there so the move can proceed. A null version throws, because the
        /// version names the folder.
        /// </summary>
        protected static string Finalise(string tempBinaryPath, string destFolder, Version newVersion)
        {
            if (newVersion == null)
                throw new ArgumentNullException("newVersion");

            var destUri = Path.Combine(destFolder, newVersion.ToString());
            if (Directory.Exists(destUri))
            {
                Logger.DebugFormat("Directory [{0}] already exists and will be deleted", destUri);
                Directory.Delete(destUri, true);
            }

            Logger.DebugFormat("Moving update from [{0}] to [{1}]", tempBinaryPath, destUri);
            Directory.Move(new Uri(tempBinaryPath), new Uri(destUri));

            return destUri;
        }
    }
}
