/*
 * File download fetched from an FTP server, carrying server address, credentials, remote
 * directory, local folder and the protocol to use; construction fills these and passes the common
 * fields to the base model.
 */
using System;
using shrd = Elnero.Playback.Client.Shared.Communication;

namespace Elnero.Playback.Client.Shared.Download.Models
{
    public class FtpFileDownload : FileDownload
    {
        public String FtpServer { get; }

        public String FtpUsername { get; }

        public String FtpPassword { get; }

        public String FtpDirectory { get; }

        public String LocalFolder { get; }

        /// <summary>
        /// The only FTP-specific value that can be changed after construction.
        /// </summary>
        public shrd.Protocol Protocol { get; set; }

        /// <summary>
        /// Joins folder and name with a slash, e.g. LocalFolder "cache" and FileName "a.mp4" give
        /// "cache/a.mp4"; a null folder gives "/a.mp4".
        /// </summary>
        public override String Urn
        {
            get
            {
                return LocalFolder + "/" + FileName;
            }
        }

        /// <summary>
        /// Passes a null checksum; like the other constructor, it leaves
        /// AutomaticallyMoveFileToTargetUri false.
        /// </summary>
        public FtpFileDownload(Guid fileID, String fileName, Uri targetUri, Enumerations.FileDownloadPriority priority, Enumerations.FileType fileType, String ftpServer, String ftpUsername, String ftpPassword,
                               String ftpDirectory, String localFolder, shrd.Protocol protocol)
            : this(fileID, fileName, targetUri, priority, fileType, null, ftpServer, ftpUsername, ftpPassword, ftpDirectory, localFolder, protocol)
        {
        }

        public FtpFileDownload(Guid fileID, String fileName, Uri targetUri, Enumerations.FileDownloadPriority priority, Enumerations.FileType fileType, String checksum, String ftpServer, String ftpUsername,
                               String ftpPassword, String ftpDirectory, String localFolder, shrd.Protocol protocol)
            : base(fileID, fileName, targetUri, priority, fileType, checksum)
        {
            this.FtpServer = ftpServer;
            this.FtpUsername = ftpUsername;
            this.FtpPassword = ftpPassword;
            this.FtpDirectory = ftpDirectory;
            this.LocalFolder = localFolder;
            this.Protocol = protocol;
        }
    }
}
