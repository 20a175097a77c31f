/*
 * Data-contract enum of file kinds. Members serialize by name, so renaming one changes the wire
 * format, and the obsolete members are kept so their names still deserialize.
 */
using System;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    [DataContract]
    public enum FileType
    {
        [EnumMember]
        Media = 0,

        [EnumMember]
        Update = 1,

        [EnumMember]
        [Obsolete("As of 7.2102. Use Update instead")]
        Upgrade = 2,

        [EnumMember]
        [Obsolete("As of 7.2102.")]
        ForwardAndStore = 98,

        [EnumMember]
        [Obsolete("As of 7.2102.")]
        Programmatic = 99
    }
}
