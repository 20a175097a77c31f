using System;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    /// <summary>
    /// Data-contract description of one serial command: its identifiers, a name, the command and
    /// expected reply as strings, and a fallback command string.
    /// </summary>
    [DataContract]
    public sealed class RS232Command
    {
        [DataMember]
        public Guid RS232CommandID { get; set; }

        [DataMember]
        public Guid TriggerTypeID { get; set; }

        /// <summary>
        /// Interval and both timeouts are nullable, so they can be left unset instead of sending
        /// zero.
        /// </summary>
        [DataMember]
        public int? Interval { get; set; }

        [DataMember]
        public string HexCommand { get; set; }

        [DataMember]
        public string ExpectedResponse { get; set; }

        [DataMember]
        public string CommandIfNotExpectedResponse { get; set; }

        [DataMember]
        public Int32? WriteTimeOut { get; set; }

        [DataMember]
        public Int32? ReadTimeOut { get; set; }

        [DataMember]
        public string Name { get; set; }
    }
}
