/*
 * Base model for one file to download, shared by the protocol-specific subclasses; it holds
 * identity, target location, priority, progress counters and status, and links back to the group
 * the file belongs to.
 */
using System;
using CN = Elnero.Playback.Client.Shared.Download.Enumerations;

namespace Elnero.Playback.Client.Shared.Download.Models
{
    public abstract class FileDownload
    {
        public Guid FileID { get; set; }

        /// <summary>
        /// Each subclass defines how this key is built from its own fields.
        /// </summary>
        public abstract String Urn { get; }

        public String FileName { get; set; }

        public String Checksum { get; set; }

        public Uri TargetUri { get; set; }

        public Uri DownloadUri { get; set; }

        /// <summary>
        /// Set once, in the constructor, from local time.
        /// </summary>
        public DateTime Created { get; }

        /// <summary>
        /// Stays at DateTime.MinValue until assigned; the constructor also leaves Completed,
        /// DownloadUri and Group unset.
        /// </summary>
        public DateTime Started { get; set; }

        public DateTime Completed { get; set; }

        public CN.FileDownloadPriority Priority { get; set; }

        public CN.FileDownloadStatus Status { get; set; }

        public Int64 BytesDownloaded { get; set; }

        public Int32 Attempts { get; set; }

        public Boolean DoNotRetry { get; set; }

        public FileDownloadGroup Group { get; set; }

        public CN.FileType FileType { get; set; }

        public Boolean AutomaticallyMoveFileToTargetUri { get; set; }

        public Boolean IsDownloadedOnlyProcessGroup { get; set; }

        #region constructors

        /// <summary>
        /// Leaves AutomaticallyMoveFileToTargetUri false.
        /// </summary>
        protected FileDownload(Guid fileID, String fileName, Uri target, CN.FileDownloadPriority priority, CN.FileType fileType, String checksum)
            : this(fileID, fileName, target, priority, fileType, checksum, false)
        {
        }

        protected FileDownload(Guid fileID, String filename, Uri targetUri, CN.FileDownloadPriority priority, CN.FileType fileType, String checksum, Boolean automaticallyMoveFileToTargetUri)
        {
            this.FileID = fileID;

            this.FileName = filename;

            this.Checksum = checksum;

            this.TargetUri = targetUri;

            this.Created = DateTime.Now;

            this.Priority = priority;

            // Every new download starts NotStarted with zero attempts and no bytes counted.
            this.Status = CN.FileDownloadStatus.NotStarted;

            this.Attempts = 0;

            this.FileType = fileType;

            this.AutomaticallyMoveFileToTargetUri = automaticallyMoveFileToTargetUri;
        }
        #endregion
    }
}
