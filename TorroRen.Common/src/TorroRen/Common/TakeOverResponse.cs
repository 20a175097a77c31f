/*
 * Response that carries scheduled and event takeover messages, plus the designs, dynamic content,
 * design conditions and schedule items that go with them. Every list is uninitialised, so any of
 * them may be null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    [DataContract]
    public sealed class TakeOverResponse : BasePlayerResponse
    {
        /// <summary>
        /// These are the scheduled messages; the event messages with trigger codes come next.
        /// </summary>
        [DataMember]
        public List<TakeOverScheduledMessage> TakeOverMessages { get; set; }
        
        [DataMember]
        public List<TakeOverEventMessage> TakeOverEventMessages { get; set; }

        [DataMember]
        public List<Design> Designs { get; set; }

        [DataMember]
        public List<DynamicContent> DynamicContent { get; set; }
        
        [DataMember]
        public List<DesignCondition> DesignConditions { get; set; }

        [DataMember]
        public List<DesignScheduleItem> DesignScheduleItems { get; set; }
    }
}
