/*
 * Runs the shared lifecycle of a single file download, with subclasses doing the actual transfer.
 * Start checks that there is a file, that the processor is not busy and that the download has not
 * begun, then sets Busy and calls DownloadFileInternal. Subclasses report through the Raise
 * helpers, which pass the FileDownload to subscribers. After a transfer they call
 * ValidateFileIntegrity and then SetFileDownloadUri. Cancel only sets a flag that the subclasses'
 * loops poll.
 */
using System;
using System.IO;
using Elnero.Playback.Client.Shared.Download.DownloadProcessors;
using Elnero.Playback.Client.Shared.Download.Enumerations;
using Elnero.Playback.Client.Shared.Download.Interfaces;
using Elnero.Playback.Client.Shared.Download.Models;
using Elnero.Playback.Client.Shared.IO;
using Hyena;
using Elnero.Playback.Client.Shared.Logging;
using File = Elnero.Playback.Client.Shared.IO.File;

namespace Elnero.Playback.Client.Shared.Download.DownloadProcessors
{
    public abstract class BaseFileDownloadProcessor : IFileDownloadProcessor
    {
        #region Properties

        protected IFileDownloadProcessorConfiguration Configuration { get; }

        protected ILogger Logger { get; }

        protected readonly IFile _fileIOManager;

        protected readonly IDirectory _directoryIOManager;

        /// <summary>
        /// Both shown subclasses ask this for one unit per loop pass and sleep one second whenever
        /// it refuses.
        /// </summary>
        protected IRateLimiter FileDownloadLimiters { get; }

        public FileDownload File { get; }

        /// <summary>
        /// Start sets this to true, and each shown subclass clears it in a finally block. The
        /// setter is public, so outside code can change it too.
        /// </summary>
        public bool Busy { get; set; }

        /// <summary>
        /// Set only by Cancel and never cleared here, so once a processor is cancelled it stays
        /// cancelled.
        /// </summary>
        public bool Cancelled { get; protected set; }

        #endregion

        #region Methods

        public virtual void Start()
        {
            if (File == null)
            {
                throw new InvalidOperationException("Cannot start a null file download");
            }
            if (Busy)
            {
                throw new InvalidOperationException("Already downloading a file");
            }

            // Only a NotStarted download may begin, so a Completed, Failed or Cancelled
            // FileDownload cannot be started again unless its status is reset first.
            if (File.Status != FileDownloadStatus.NotStarted)
            {
                throw new InvalidOperationException("File download in an invalid state");
            }

            // Busy is set before the hand-off. In both shown subclasses, DownloadFileInternal runs
            // the whole transfer on the calling thread, so Start returns only when the download
            // has ended.
            Busy = true;

            DownloadFileInternal();
        }

        /// <summary>
        /// Implementations must set File.Status, raise the matching event and reset Busy on every
        /// exit path.
        /// </summary>
        protected abstract void DownloadFileInternal();

        public event Action<FileDownload> OnStarted;
        public event Action<FileDownload> OnCancelled;
        public event Action<FileDownload> OnProgressChanged;
        public event Action<FileDownload> OnFinished;
        public event Action<FileDownload, Exception> OnError;

        /// <summary>
        /// This constructor leaves File and Configuration null, and both have getters only. A
        /// processor built through it alone makes Start throw.
        /// </summary>
        protected BaseFileDownloadProcessor(IRateLimiter fileDownloadLimiters, ILogger logger, IFile fileIOManager, IDirectory directoryIOManager)
        {
            FileDownloadLimiters = fileDownloadLimiters;
            Logger = logger;
            _fileIOManager = fileIOManager;
            _directoryIOManager = directoryIOManager;
        }

        /// <summary>
        /// Uses the IFile and IDirectory managers that Provider supplies.
        /// </summary>
        protected BaseFileDownloadProcessor(FileDownload file, IFileDownloadProcessorConfiguration config,
            IRateLimiter fileDownloadLimiters, ILogger logger) : this(fileDownloadLimiters, logger, Provider.File, Provider.Directory)
        {
            File = file;
            Configuration = config;
        }

        protected BaseFileDownloadProcessor(FileDownload file, IFileDownloadProcessorConfiguration config,
            IRateLimiter fileDownloadLimiters, ILogger logger, IFile fileIOManager, IDirectory directoryIOManager) : this(fileDownloadLimiters, logger, fileIOManager, directoryIOManager)
        {
            File = file;
            Configuration = config;
        }

        protected void RaiseOnStarted()
        {
            OnStarted?.Invoke(File);
        }

        protected void RaiseOnCancelled()
        {
            OnCancelled?.Invoke(File);
        }

        protected void RaiseOnProgressChanged()
        {
            OnProgressChanged?.Invoke(File);
        }

        protected void RaiseOnFinished()
        {
            OnFinished?.Invoke(File);
        }

        /// <summary>
        /// When the download is marked DoNotRetry, the partial temp file is deleted so no later
        /// attempt resumes from it. Otherwise the file is kept, and the next attempt resumes from
        /// its size. A failed delete is swallowed and logged only if the file still exists, so
        /// OnError is raised in every case.
        /// </summary>
        protected void RaiseOnError(Exception e)
        {
            var tempPath = GetFileTempDownloadPath();
            try
            {
                if (File.DoNotRetry)
                {
                    _fileIOManager.Delete(tempPath);
                }
            }
            catch
            {
                if (_fileIOManager.Exists(tempPath))
                {
                    Logger.Error($"An error occurred while deleting the file {tempPath}");
                }
            }
            OnError?.Invoke(File, e);
        }

        /// <summary>
        /// For example, a DownloadTempPath of C:\tmp and a FileID of 42 give C:\tmp\42. The shown
        /// subclasses build the same path inline, so a change here must be matched there.
        /// </summary>
        protected virtual Uri GetFileTempDownloadPath()
        {
            return new Uri(Path.Combine(Configuration.DownloadTempPath.LocalPath, File.FileID.ToString()));
        }

        public virtual void Cancel()
        {
            Cancelled = true;
        }

        /// <summary>
        /// Without a group, the file stays at its temp path. With a group, it moves to
        /// DownloadTempPath/GroupID/Urn, for example C:\tmp\7\clip.mp4, and the directory is
        /// created first.
        /// </summary>
        protected void SetFileDownloadUri(Uri tempPath)
        {
            if (File.Group == null)
            {
                File.DownloadUri = tempPath;
                return;
            }

            File.DownloadUri = new Uri(Path.Combine(Path.Combine(Configuration.DownloadTempPath.LocalPath, File.Group.GroupID.ToString()), File.Urn));
            _directoryIOManager.Create(Path.GetDirectoryName(File.DownloadUri.LocalPath));
            try
            {
                _fileIOManager.Move(tempPath, File.DownloadUri);
            }
            catch (Exception e)
            {
                // If the move throws, the file is copied with overwrite enabled and the temp file
                // is deleted instead.
                Logger.Warn("Error when copying file to tmp/groupId folder. Will attempt to overwrite any existing file there", e);
                _fileIOManager.Copy(tempPath, File.DownloadUri, true);
                _fileIOManager.Delete(tempPath);
            }
        }

        /// <summary>
        /// An empty or null Checksum means no check is made, and the computed hash is stored on the
        /// download. A mismatch deletes the file and throws, and the subclasses' catch blocks turn
        /// that into Failed plus RaiseOnError.
        /// </summary>
        protected void ValidateFileIntegrity(Uri filePath)
        {
            using (var stream = _fileIOManager.OpenRead(filePath))
            {
                var md5Hash = Hyena.CryptoUtil.Md5EncodeStream(stream);
                if (string.IsNullOrEmpty(File.Checksum))
                {
                    File.Checksum = md5Hash;
                    return;
                }

                if (File.Checksum != md5Hash)
                {
                    // The stream is closed before the delete so the file is not held open.
                    stream.Dispose();
                    _fileIOManager.Delete(filePath);
                    throw new Exception("Downloaded file failed hash check [" + File.Urn + "]. File was deleted.");
                }
            }
        }

        #endregion
    }
}
