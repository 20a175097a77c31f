/*
 * Sends a batch of TaskLog entries with the common request fields.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
	[DataContract]
	public sealed class TaskRequest : BaseTorroRenRequest
	{
		[DataMember]
		public List<TaskLog> TaskLogs { get; set; }
	}
}
