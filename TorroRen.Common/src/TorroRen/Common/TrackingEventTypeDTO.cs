using System.Runtime.Serialization;

namespace TorroRen.Common
{
    /// <summary>
    /// Data-contract enum of playback tracking events from start, through the quartiles, to
    /// completion; Unknown, at 0, is the default value of an unset field.
    /// </summary>
    [DataContract]
    public enum TrackingEventTypeDTO
    {
        [EnumMember]
        Unknown = 0,

        [EnumMember]
        Start = 1,

        [EnumMember]
        CreativeView = 2,

        [EnumMember]
        FirstQuartile = 3,

        [EnumMember]
        Midpoint = 4,

        [EnumMember]
        ThirdQuartile = 5,

        [EnumMember]
        Complete = 6
    }
}
