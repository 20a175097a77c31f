using System;
using System.IO;
using System.Linq;
using Elnero.Playback.Client.Shared.Communication;
using Elnero.Playback.Client.Shared.Download.Enumerations;
using Elnero.Playback.Client.Shared.Enumerations;
using TorroRen.Library;
using TorroRen.Playlist.Interfaces;
using System.Collections.Generic;
using TorroRen.ServiceStack;

namespace TorroRen.Playlist.Models
{
    /// <summary>
    /// Defines the <see cref="Design" />
    /// </summary>
    public class Design : IDesign, IEquatable<IDesign>
    {


        /// <summary>
        /// The _URN
        /// </summary> 
        string _URN;
        /// <summary>
        /// The _durationMs
        /// </summary>
        int _durationMs;
        /// <summary>
        /// The _mediaType
        /// </summary>
        private MediaType? _mediaType;

        /// <summary>
        /// The _forwardAndPlayURN
        /// </summary>
        private string _forwardAndPlayURN = null;
        /// <summary>
        /// The _forwardAndPlayDurationInMS
        /// </summary>
        private int _forwardAndPlayDurationInMS = 0;
        /// <summary>
        /// The _forwardAndPlayHeight
        /// </summary>
        private int _forwardAndPlayHeight = 0;
        /// <summary>
        /// The _forwardAndPlayWidth
        /// </summary>
        private int _forwardAndPlayWidth = 0;

        /// <summary>
        /// Gets or sets the DesignID
        /// </summary>
        public Guid DesignID { get; set; }

        /// <summary>
        /// Gets or sets the BundleID
        /// </summary>
        public Guid BundleID { get; set; }

        /// <summary>
        /// Gets or sets the BundleOrder
        /// </summary>
        public int BundleOrder { get; set; }

        /// <summary>
        /// Gets or sets the URN
        /// </summary>
        public string URN
        {
            get
            {
                //Zip files point to their entry point file. I.E. 134fd8d3-be04-4021-9cec-aad2da21a14a/<entry point file>
                if (ZipFile.IsAZipFileURN(_URN))
                {
                    return Path.Combine(ZipFile.GetZipFileGuidAsString(_URN), ZipFile.ZipEntryPointFile).Replace("\\", "/");
                }

                if (!PlayExternalFileAsDesign) return _URN;

                if (_forwardAndPlayURN != null) return _forwardAndPlayURN; else return string.Empty;
            }
            set { _URN = value; } //URN returns computed value can be the same as urnToDownload or not
        }

        public string urnToDownload { get { return _URN; } } //provides URN to download

        /// <summary>
        /// Gets or sets the DurationMs
        /// </summary>
        public int DurationMs
        {
            get
            {
                if (!PlayExternalFileAsDesign) return _durationMs;

                return _forwardAndPlayDurationInMS > 0 ? _forwardAndPlayDurationInMS : _durationMs;
            }
            set { _durationMs = value; }
        }

        /// <summary>
        /// Gets or sets the Checksum
        /// </summary>
        public string Checksum { get; set; }

        /// <summary>
        /// Gets or sets the PlayToEnd
        /// </summary>
        public bool PlayToEnd { get; set; }

        /// <summary>
        /// Gets or sets the Volume
        /// </summary>
        public int Volume { get; set; }

        /// <summary>
        /// Gets or sets the Stretch
        /// </summary>
        public Stretch Stretch { get; set; }

        /// <summary>
        /// Gets or sets the Width
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// Gets or sets the Height
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        /// Gets or sets the TriggeredByBundleID
        /// </summary>
        public Guid? TriggeredByBundleID { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether EnableExternalAdditionalFiles
        /// </summary>
        public bool EnableExternalAdditionalFiles { get; set; }

        /// <summary>
        /// Do we retrieve an existing video file from the external resource
        /// </summary>
        public bool PlayExternalFileAsDesign { get; set; }

        /// <summary>
        /// Gets or sets the ExternalAdditionalFilesFolderName
        /// </summary>
        public string ExternalAdditionalFilesFolderName { get; set; }

        /// <summary>
        /// Gets or sets the ExternalAdditionalFilesFTPServer
        /// </summary>
        public string ExternalAdditionalFilesFTPServer { get; set; }

        /// <summary>
        /// Gets or sets the ExternalAdditionalFilesFTPUsername
        /// </summary>
        public string ExternalAdditionalFilesFTPUsername { get; set; }

        /// <summary>
        /// Gets or sets the ExternalAdditionalFilesFTPPassword
        /// </summary>
        public string ExternalAdditionalFilesFTPPassword { get; set; }

        /// <summary>
        /// Gets or sets the ExternalAdditionalFilesFTPDirectory
        /// </summary>
        public string ExternalAdditionalFilesFTPDirectory { get; set; }

        /// <summary>
        /// Gets or sets the ExternalAdditionalFilesExpirationDelayInMin
        /// </summary>
        public int? ExternalAdditionalFilesExpirationDelayInMin { get; set; }

        /// <summary>
        /// Gets or sets the ExternalAdditionalFilesRefreshRateInMin
        /// </summary>
        public int? ExternalAdditionalFilesRefreshRateInMin { get; set; }

        /// <summary>
        /// Gets or sets the ExternalAdditionalFileAsDesignNamePattern
        /// </summary>
        public string ExternalAdditionalFileAsDesignNamePattern { get; set; }

        /// <summary>
        /// Gets or sets the ExternalAdditionalFilesProtocol
        /// </summary>
        public Protocol ExternalAdditionalFilesProtocol { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether DisableTransitions
        /// </summary>
        public bool DisableTransitions { get; set; }

        /// <summary>
        /// Gets or sets the ValidFromUtc
        /// </summary>
        public DateTime? ValidFromUtc { get; set; }

        /// <summary>
        /// Gets or sets the ValidUntilUtc
        /// </summary>
        public DateTime? ValidUntilUtc { get; set; }

        /// <summary>
        /// Gets or sets the Saturation
        /// </summary>
        public int Saturation { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether DoNotPlay
        /// </summary>
        public bool DoNotPlay { get; set; }
        public MediaType MediaType
        {
            get
            {
                if (MediaExtensions.Video.Contains(Path.GetExtension(this.URN), StringComparer.OrdinalIgnoreCase))
                {
                    return MediaType.Video;
                }

                if (MediaExtensions.Url.Contains(Path.GetExtension(this.URN), StringComparer.OrdinalIgnoreCase)
                    || MediaExtensions.Html.Contains(Path.GetExtension(this.URN), StringComparer.OrdinalIgnoreCase))
                {
                    return MediaType.Html;
                }

                // .jpg .png ...
                if (MediaExtensions.Image.Contains(Path.GetExtension(this.URN), StringComparer.OrdinalIgnoreCase))
                {
                    return MediaType.Image;
                }

                if (_mediaType.HasValue)
                {
                    return _mediaType.Value;
                }
                // In theory it can never be null
                return MediaType.Image;
            }
            set
            {
                _mediaType = value;
            }
        }
        /// <summary>
        /// Gets a value indicating whether IsAvailable
        /// </summary>
        public virtual bool IsAvailable
        {
            get
            {
                UpdateForwardAndPlayInfo();

                return ServiceManager.LibraryService.IsDesignOnDisk(this.URN);
            }
        }

        /// <summary>
        /// Gets or sets the DesignGroup
        /// </summary>
        public string DesignGroup { get; set; }

        /// <summary>
        /// Get or sets the ContentType
        /// </summary>
        public Guid ContentTypeID { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether IsPriority
        /// </summary>
        public bool IsPriority { get; set; }

        public FileDownloadPriority DownloadPriority { get; set; }

        public Guid? ProgrammaticModeID { get; set; }
        public string ProgrammaticUrl { get; set; }
        public bool SkipSpotIfEmptyVast { get; set; }
        public bool IsFallback { get; set; }
        public int MinimumDurationMs { get; set; }
        public List<IDesignEvent> DesignEvents { get; set; }
        public List<IDesignContentCategory> DesignContentCategories { get; set; }
        public bool ForceFullScreen { get; set; }
        public List<IDynamicContent> DynamicContent { get; internal set; }
        public List<IDesignCondition> DesignConditions { get; internal set; }
        public List<IDesignScheduleItem> DesignScheduleItems { get; internal set; }
        public Dictionary<string, string> Attributes { get; internal set; }
        public bool MustRespectAspectRatio { get; set; }


        /// <summary>
        /// Initializes a new instance of the <see cref="Design"/> class.
        /// </summary>
        public Design()
        {
            DesignEvents = new List<IDesignEvent>();
            DesignContentCategories = new List<IDesignContentCategory>();
            this.DynamicContent = new List<IDynamicContent>();
            DesignConditions = new List<IDesignCondition>();
            DesignScheduleItems = new List<IDesignScheduleItem>();
            Attributes = new Dictionary<string, string>();
        }

        /// <summary>
        /// The Clone
        /// </summary>
        /// <returns>The <see cref="IDesign"/></returns>
        public virtual IDesign Clone()
        {
            return new TorroRen.Playlist.Models.Design
            {
                BundleID = BundleID,
                BundleOrder = BundleOrder,
                Checksum = Checksum,
                DesignID = DesignID,
                DisableTransitions = DisableTransitions,
                DurationMs = _durationMs,
                EnableExternalAdditionalFiles = EnableExternalAdditionalFiles,
                ExternalAdditionalFilesFolderName = ExternalAdditionalFilesFolderName,
                ExternalAdditionalFilesFTPServer = ExternalAdditionalFilesFTPServer,
                ExternalAdditionalFilesFTPUsername = ExternalAdditionalFilesFTPUsername,
                ExternalAdditionalFilesFTPPassword = ExternalAdditionalFilesFTPPassword,
                ExternalAdditionalFilesFTPDirectory = ExternalAdditionalFilesFTPDirectory,
                ExternalAdditionalFileAsDesignNamePattern = ExternalAdditionalFileAsDesignNamePattern,
                ExternalAdditionalFilesExpirationDelayInMin = ExternalAdditionalFilesExpirationDelayInMin,
                ExternalAdditionalFilesRefreshRateInMin = ExternalAdditionalFilesRefreshRateInMin,
                ExternalAdditionalFilesProtocol = ExternalAdditionalFilesProtocol,
                PlayExternalFileAsDesign = PlayExternalFileAsDesign,
                MediaType = MediaType,
                Height = Height,
                PlayToEnd = PlayToEnd,
                Saturation = Saturation,
                Stretch = Stretch,
                TriggeredByBundleID = TriggeredByBundleID,
                URN = _URN,
                ValidFromUtc = ValidFromUtc,
                ValidUntilUtc = ValidUntilUtc,
                DoNotPlay = DoNotPlay,
                Volume = Volume,
                Width = Width,
                DesignGroup = DesignGroup,
                ContentTypeID = ContentTypeID,
                IsPriority = IsPriority,
                DownloadPriority = DownloadPriority,
                ProgrammaticModeID = ProgrammaticModeID,
                ProgrammaticUrl = ProgrammaticUrl,
                SkipSpotIfEmptyVast = SkipSpotIfEmptyVast,
                IsFallback = IsFallback,
                MinimumDurationMs = MinimumDurationMs,
                DesignContentCategories = DesignContentCategories.ToList(),
                DesignEvents = DesignEvents.ToList(),
                ForceFullScreen = ForceFullScreen,
                DynamicContent = this.DynamicContent.ToList(),
                DesignConditions = DesignConditions.ToList(),
                DesignScheduleItems = DesignScheduleItems.ToList(),
                _forwardAndPlayURN = _forwardAndPlayURN,
                _forwardAndPlayDurationInMS = _forwardAndPlayDurationInMS,
                _forwardAndPlayHeight = _forwardAndPlayHeight,
                _forwardAndPlayWidth = _forwardAndPlayWidth,
                Attributes=new Dictionary<string, string>(Attributes),
                MustRespectAspectRatio=MustRespectAspectRatio
            };
        }

        public bool Equals(IDesign other)
        {
            if (other == null)
                return false;

            return BundleID == other.BundleID &&
                   DesignID == other.DesignID;
        }

        public override int GetHashCode()
        {
            return BundleID.GetHashCode() ^ DesignID.GetHashCode();
        }
        public void UpdateContentCategories(List<IDesignContentCategory> contentCategories)
        {
            DesignContentCategories = new List<IDesignContentCategory>(contentCategories);
        }

        public bool IsProgrammaticDesign
        {
            get
            {
                return ProgrammaticModeID != null && !String.IsNullOrEmpty(ProgrammaticUrl);
            }
        }

        /// <summary>
        /// Updates the forward and play information from the latest external file.
        /// </summary>
        public virtual void UpdateForwardAndPlayInfo()
        {
            if (!PlayExternalFileAsDesign) return;

            var externalAdditionalFile = ServiceManager.LibraryService.GetLatestForwardAndStoreFile(ExternalAdditionalFilesFTPServer, ExternalAdditionalFilesFTPDirectory, ExternalAdditionalFilesFolderName, ExternalAdditionalFileAsDesignNamePattern, ExternalAdditionalFilesExpirationDelayInMin);

            if (externalAdditionalFile != null)
            {
                _forwardAndPlayURN = externalAdditionalFile.URN ?? string.Empty;
                _forwardAndPlayDurationInMS = externalAdditionalFile.DurationInMs > 0 ? externalAdditionalFile.DurationInMs : 0;
                _forwardAndPlayHeight = externalAdditionalFile.Height > 0 ? externalAdditionalFile.Height : 0;
                _forwardAndPlayWidth = externalAdditionalFile.Width > 0 ? externalAdditionalFile.Width : 0;
            }
            else
            {
                _forwardAndPlayURN = string.Empty;
                _forwardAndPlayDurationInMS = 0;
                _forwardAndPlayHeight = 0;
                _forwardAndPlayWidth = 0;
            }
        }
    }
}
