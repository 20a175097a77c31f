using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    [DataContract(Namespace = "http://www.torroren.net/torrorenplayer/")]
    public sealed class Design : BaseDataTransferObject
    {
        [DataMember()]
        public Guid DesignID { get; set; }
        [DataMember()]
        public Guid BundleID { get; set; }
        [DataMember()]
        public int BundleOrder { get; set; }
        [DataMember()]
        public string URN { get; set; }
        [DataMember()]
        public int DurationMs { get; set; }
        [DataMember()]
        public string Checksum { get; set; }
        [DataMember()]
        public bool PlayToEnd { get; set; }
        [DataMember()]
        public int Volume { get; set; }
        [DataMember()]
        public int Stretch { get; set; }
        [DataMember()]
        public int Width { get; set; }
        [DataMember()]
        public int Height { get; set; }
        [DataMember()]
        public Guid? TriggeredByBundleID { get; set; }
        [DataMember()]
        public bool EnableExternalAdditionalFiles { get; set; }
        [DataMember()]
        public string ExternalAdditionalFilesFolderName { get; set; }
        /// <summary>
        /// Turn off fade in/out between designs
        /// </summary>
        [DataMember()]
        public bool DisableTransitions { get; set; }
        /// <summary>
        /// For scheduled content.
        /// Default value: Min DateTime.
        /// </summary>
        [DataMember()]
        public DateTime? ValidFromUtc { get; set; }
        /// <summary>
        /// For scheduled content.
        /// Default value: Max DateTime.
        /// </summary>
        [DataMember()]
        public DateTime? ValidUntilUtc { get; set; }
        [DataMember()]
        public int Saturation { get; set; }
        [DataMember()]
        public string DesignGroup { get; set; }
        [DataMember()]
        public bool DoNotPlay { get; set; }

        /// <summary>
        /// Flash Content Only.
        /// Ideally it should be used for template playback only.
        /// </summary>
        [DataMember()]
        public bool BundleFilterDesignsByAspectRatio { get; set; }

        [DataMember()]
        public Guid? ContentCategoryID { get; set; }
        [DataMember()]
        public Guid ContentTypeID { get; set; }
        [DataMember()]
        public bool IsPriority { get; set; }

        #region External Content FTP reference

        /// <summary>
        /// The FTP server hosting the external content referenced in the design - if any
        /// </summary>
        [DataMember()]
        public string ExternalAdditionalFilesFTPServer { get; set; }

        /// <summary>
        /// The Username credentials for the external content FTP - if any
        /// </summary>
        [DataMember()]
        public string ExternalAdditionalFilesFTPUsername { get; set; }

        /// <summary>
        /// The Password credentials for the external content FTP - if any
        /// </summary>
        [DataMember()]
        public string ExternalAdditionalFilesFTPPassword { get; set; }

        /// <summary>
        /// The Directory on the external content FTP as a root for FTP operations - if any
        /// </summary>
        [DataMember()]
        public string ExternalAdditionalFilesFTPDirectory { get; set; }

        /// <summary>
        /// [Not Used] Whether the external file is with the same format as a design for it to be rendered as a design. 
        /// </summary>
        [DataMember()]
        public bool PlayExternalFileAsDesign { get; set; }

        /// <summary>
        /// The player has to keep the files in local cache for items associated with this bundle longer than this minute delay - default: 180 mins (3H)
        /// If content is manual, value = Max int
        /// </summary>
        [DataMember()]
        public int? ExternalAdditionalFilesExpirationDelayInMin { get; set; }
        
        /// <summary>
        /// The player has to keep the files in local cache for items associated with this bundle and download them at least/at most every this minute delay - default: 15 mins
        /// </summary>
        [DataMember()]
        public int? ExternalAdditionalFilesRefreshRateInMin { get; set; }

        /// <summary>
        /// The name of the file of the external content referenced in the cache folder
        /// </summary>
        [DataMember()]
        public string ExternalAdditionalFileAsDesignNamePattern { get; set; }

        /// <summary>
        /// The protocol to use to reach the content's FTP - SFTP or FTP.
        /// </summary>
        [DataMember()]
        public string ExternalAdditionalFilesProtocol { get; set; }

        #endregion

        #region Third-Party Media Placement

        /// <summary>
        /// The player behavior related to external content/programmatic content format
        /// 0 SplashPlayer: file reference
        /// 1 File: video/image
        /// 2 VAST: XML Programmatic format
        /// 3 VPAID: JSON/JavaScript file reference for non-video ads
        /// </summary>
        [DataMember()]
        public int SplashPlayerMediaType { get; set; }

        #endregion

        #region External Content Prioritization

        /// <summary>
        /// 0 Normal, 1 High, 2 Highest
        /// </summary>
        [DataMember()]
        public int DownloadPriority { get; set; }

        #endregion

        #region Programmatic/VAST Director Configuration

        /// <summary>
        /// Both optional
        /// </summary>
        [DataMember()]
        public Guid? ProgrammaticModeID { get; set; }

        /// <summary>
        /// Used in non-Refresh modes
        /// </summary>
        [DataMember()]
        public string ProgrammaticUrl { get; set; }

        #endregion

        #region Programmatic/VAST Player Configuration

        [DataMember()]
        public bool SkipSpotIfEmptyVast { get; set; }

        /// <summary>
        /// Needed for Refresh mode: forces play mode to fullscreen even if ad naturally plays as small sticky window.
        /// </summary>
        [DataMember()]
        public bool ForceFullScreen { get; set; }

        #endregion

        #region FTP media file reference

        /// <summary>                                                                   REFRESH conditions   EXPIRATION conditions
        /// External files naming format that remains same for each cycle.              Yes                  No
        /// The player should refresh such files according to the refresh rate.
        /// </summary>
        [DataMember()]
        public string FTPMediaFileNamePattern { get; set; }
        /// <summary>
        /// How often the player should check for a new cycle of files on the FTP.
        /// </summary>
        [DataMember()]
        public int FTPMediaFileRefreshInternvalInMin { get; set; }
        /// <summary>
        /// How often old files expire from the player's cache.
        /// </summary>
        [DataMember()]
        public int FTPMediaFileExpirationInternvalInMin { get; set; }

        #endregion

        #region Design Attributes

        [DataMember()]
        public Dictionary<string, string> Attributes { get; set; }

        #endregion
    }

    [DataContract(Namespace = "http://www.torroren.net/torrorenplayer/")]
    public sealed class DesignEvent : BaseDataTransferObject
    {
        [DataMember()]
        public Guid DesignEventID { get; set; }
        [DataMember()]
        public Guid DesignID { get; set; }
        [DataMember()]
        public string TriggerCode { get; set; }
        [DataMember()]
        public string ActionCode { get; set; }
        [DataMember()]
        public string Params { get; set; }
    }

    [DataContract(Namespace = "http://www.torroren.net/torrorenplayer/")]
    public sealed class DesignContentCategory : BaseDataTransferObject
    {
        [DataMember()]
        public Guid DesignContentCategoryID { get; set; }
        [DataMember()]
        public Guid DesignID { get; set; }
        [DataMember()]
        public Guid ContentCategoryID { get; set; }
    }
}
