/*
 * Holds one design's settings: the remote source of its files, with credentials and Protocol, and
 * the local folder they go to. It also has optional expiration and refresh delays in minutes,
 * where null means unset, plus a file name pattern and switches for external files.
 */
using System;
using Elnero.Playback.Client.Shared.Communication;

namespace Elnero.Playback.Client.Shared.ForwardAndStore.Models
{
    public class Design
    {
        public Guid DesignID { get; set; }
        public string LocalFolderName { get; set; }
        public string FtpServer { get; set; }
        public string FtpUsername { get; set; }
        public string FtpPassword { get; set; }
        public string FtpDirectory { get; set; }
        public int? ExpirationDelayInMin { get; set; }
        public int? RefreshRateInMin { get; set; }
        public string FilesNamePattern { get; set; }
        public bool EnableExternalAdditionalFiles { get; set; }
        public bool PlayExternalFileAsDesign { get; set; }
        public Protocol Protocol { get; set; }
    }
}
