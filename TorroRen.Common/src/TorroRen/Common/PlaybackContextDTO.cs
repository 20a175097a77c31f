/*
 * Describes the context in which an ad will play. It holds a zone with size, coordinates and
 * linked zone IDs, the display date and time, an integer maximum spot duration, and a list of
 * supported media strings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    [DataContract]
    public class PlaybackContextDTO
    {
        [DataMember]
        public ZoneContextDTO Zone { get; set; }

        [DataMember]
        public DateTime DisplayDateTime { get; set; }

        [DataMember]
        public int SpotMaxDuration { get; set; }

        /// <summary>
        /// A null list and an empty list are both possible here, and receivers must handle either.
        /// </summary>
        [DataMember]
        public List<string> SupportedMedias { get; set; }
    }

    [DataContract]
    public class ZoneContextDTO
    {
        [DataMember]
        public Guid ZoneID { get; set; }

        [DataMember]
        public int Width { get; set; }

        [DataMember]
        public int Height { get; set; }

        [DataMember]
        public float Latitude { get; set; }

        [DataMember]
        public float Longitude { get; set; }

        /// <summary>
        /// Lists other zone Guids; nulls and duplicates are not filtered here.
        /// </summary>
        [DataMember]
        public List<Guid> SlaveZoneIDs { get; set; }
    }
}
