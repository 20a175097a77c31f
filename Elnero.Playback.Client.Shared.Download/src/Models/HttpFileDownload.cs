/*
 * File download fetched over HTTP from a URL, identified by its file name alone.
 */
using System;
using CN = Elnero.Playback.Client.Shared.Download.Enumerations;

namespace Elnero.Playback.Client.Shared.Download.Models
{
    public class HttpFileDownload : FileDownload
    {
        /// <summary>
        /// Settable, so the source address can be replaced after construction.
        /// </summary>
        public Uri Url { get; set; }

        public override String Urn
        {
            // No folder prefix, so two downloads with the same file name share this value.
            get { return this.FileName; }
        }

        /// <summary>
        /// Constructors chain down to the last one: missing arguments become automatic move false
        /// and a null checksum.
        /// </summary>
        public HttpFileDownload(Guid fileID, String fileName, Uri targetUri, CN.FileDownloadPriority priority, CN.FileType fileType, Uri url)
            : this(fileID, fileName, targetUri, priority, fileType, false, url)
        {
        }

        public HttpFileDownload(Guid fileID, String fileName, Uri targetUri, CN.FileDownloadPriority priority, CN.FileType fileType, Boolean automaticallyMoveFileToTargetUri, Uri url)
            : this(fileID, fileName, targetUri, priority, fileType, null, automaticallyMoveFileToTargetUri, url)
        {
        }

        public HttpFileDownload(Guid fileID, String fileName, Uri targetUri, CN.FileDownloadPriority priority, CN.FileType fileType, String checksum, Boolean automaticallyMoveFileToTargetUri, Uri url)
            : base(fileID, fileName, targetUri, priority, fileType, checksum, automaticallyMoveFileToTargetUri)
        {
            this.Url = url;
        }
    }
}
