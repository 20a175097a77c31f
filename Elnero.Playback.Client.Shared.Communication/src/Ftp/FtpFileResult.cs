using System;

namespace Elnero.Playback.Client.Shared.Communication.Ftp
{
    public class FtpFileResult
    {
        /// <summary>
        /// The file's path below the listed directory.
        /// </summary>
        public string Filename { get; set; }

        /// <summary>
        /// The file's full path on the server.
        /// </summary>
        public string Path { get; set; }

        public DateTime? Timestamp { get; set; }

        /// <summary>
        /// True when Timestamp is the server's exact time rather than one read from a listing.
        /// </summary>
        public bool UsePreciseCheck { get; set; }

        public bool IsForwardAndPlayFile { get; set; }
    }
}
