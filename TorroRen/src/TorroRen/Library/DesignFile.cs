/*
 * Describes a design file to download: its design ID, URN, checksum for verification, download
 * priority and an external additional-files folder name.
 */
using System;
using Elnero.Playback.Client.Shared.Download.Enumerations;

namespace TorroRen.Library
{
    internal class DesignFile : IDesignFile, IChecksumVerifiable
    {
        public Guid DesignID { get; set; }
        public string URN { get; set; }
        public string Checksum { get; set; }
        public FileDownloadPriority DownloadPriority { get; set; }
        public string ExternalAdditionalFilesFolderName { get; set; }
    }
}
