/*
 * Data contracts for one ad exchanged between player and ad provider: an identifier, the media
 * files it can be played from, impression and tracking URLs, and optional forward-and-store
 * transfer settings. AdDTO owns lists of MediaFileDTO and TrackingEventDTO, and a separate
 * SelectedMediaFile holds one media file for playback. Every class is a plain property bag for the
 * data contract serializer, so only members marked DataMember travel on the wire.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Collections.Generic;

namespace TorroRen.Common
{
    [DataContract]
    public class AdDTO
    {
        // common
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public List<MediaFileDTO> MediaFiles { get; set; }

        [DataMember]
        public List<string> ImpressionUrls { get; set; }

        [DataMember]
        public List<TrackingEventDTO> TrackingEvents { get; set; }

        #region Custom

        [DataMember]
        public ForwardAndStoreAttributesDTO ForwardAndStore { get; set; }

        #endregion

        #region Generic
        
        [DataMember]
        public string AdProviderName { get; set; }

        /// <summary>
        /// Nothing in this class ties this value to an entry of MediaFiles, so it is a separate
        /// object after deserialization.
        /// </summary>
        [DataMember]
        public MediaFileDTO SelectedMediaFile { get; set; }

        #endregion
    }

    [DataContract]
    public class MediaFileDTO
    {
        [DataMember]
        public string Url { get; set; }

        [DataMember]
        public string FileUrn { get; set; }

        [DataMember]
        public bool IsVpaid { get; set; }

        /// <summary>
        /// Width, Height, BitRate and the two flags below are nullable, so an absent value stays
        /// distinct from 0 or false, while DurationMs reads as 0 when unset.
        /// </summary>
        [DataMember]
        public int? Width { get; set; }

        [DataMember]
        public int? Height { get; set; }

        [DataMember]
        public int DurationMs { get; set; }

        [DataMember]
        public string ApiFramework { get; set; }

        [DataMember]
        public int? BitRate { get; set; }
        
        [DataMember]
        public string Codec { get; set; }

        [DataMember]
        public bool? MaintainAspectRatio { get; set; }

        [DataMember]
        public bool? Scalable { get; set; }

        [DataMember]
        public string MimeType { get; set; }
    }

    [DataContract]
    public class TrackingEventDTO
    {
        [DataMember]
        public TrackingEventTypeDTO Type { get; set; }

        [DataMember]
        public string Url { get; set; }
    }

    /// <summary>
    /// All five members are plain strings, and any of them is null when the sender leaves it out.
    /// </summary>
    [DataContract]
    public class ForwardAndStoreAttributesDTO
    {
        [DataMember]
        public string FtpServerUrl { get; set; }

        [DataMember]
        public string FtpUsername { get; set; }

        [DataMember]
        public string FtpPassword { get; set; }

        [DataMember]
        public string LocalFolder { get; set; }

        [DataMember]
        public string FtpFolder { get; set; }
    }
}
