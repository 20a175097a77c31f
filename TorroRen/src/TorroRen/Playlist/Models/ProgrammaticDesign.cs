/*
 * Describes the media of a programmatic ad: its URL, local file URN, ad server host, last update
 * time and VPAID flag, with optional extensions.
 */
using System;
using TorroRen.Playlist.Interfaces;

namespace TorroRen.Playlist.Models
{
    public class ProgrammaticDesign : IProgrammaticDesign
    {
        public string MediaUrl
        {
            get; set;
        }

        public string FileUrn
        {
            get; set;
        }

        public string AdServerHostName
        {
            get; set;
        }

        public DateTime LastUpdate
        {
            get; set;
        }

        public bool IsVpaid
        {
            get; set;
        }
        
        /// <summary>
        /// May be null. Its ForwardAndStoreAttributes holds an FTP server, login and folder
        /// together with a local folder, all as plain strings that are not checked here.
        /// </summary>
        public ProgrammaticDesignExtensions Extensions
        {
            get; set;
        }
    }

    public class ProgrammaticDesignExtensions
    {
        public ForwardAndStoreAttribute ForwardAndStoreAttributes { get; set; }
    }

    public class ForwardAndStoreAttribute
    {
        public string FtpServerUrl { get; set; }

        public string FtpUsername { get; set; }

        public string FtpPassword { get; set; }

        public string LocalFolder { get; set; }
        
        public string FtpFolder { get; set; }
    }
}
