/*
 * Describes one extra file to fetch: the FTP location and credentials it comes from, the local
 * folder it goes to, its checksum and download state, and a GetFileInfo flag alongside media
 * duration, width and height fields.
 */
using System;
using Elnero.Playback.Client.Shared.Communication;
using Elnero.Playback.Client.Shared.IO;

namespace TorroRen.Library
{
    class AdditionalFile : IAdditionalFile, IChecksumVerifiable
    {
        #region IAdditionalFile interface

        public Guid FileID { get; set; }
        public string FileName { get; set; }
        public string LocalFolder { get; set; }
        public string FtpServer { get; set; }
        public string FtpUsername { get; set; }
        public string FtpPassword { get; set; }
        public string FtpDirectory { get; set; }
        public Protocol Protocol { get; set; }
        public string Checksum { get; set; }
        public DateTime LastModifiedOnUtc { get; set; }
        public bool IsDownloaded { get; set; }
        public string URN
        {
            // Built on each read rather than stored: LocalFolder "videos" and FileName "a.mp4"
            // give "videos/a.mp4", always joined with a forward slash.
            get { return LocalFolder + "/" + FileName; }
        }

        #endregion

        public bool GetFileInfo { get; set; }

        public int DurationInMs { get; set; }
        public int Height { get; set; }
        public int Width { get; set; }
    }
}
