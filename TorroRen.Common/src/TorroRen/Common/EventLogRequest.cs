/*
 * Sends event sources and event logs together as two separate lists.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
	[DataContract]
	public sealed class EventLogRequest : BaseTorroRenRequest
	{
		[DataMember]
		public List<EventSource> EventSources { get; set; }

		[DataMember]
		public List<EventLog> EventLogs { get; set; }
	}
}
