/*
 * Returns tasks, a per-key map of config update errors and a long Logged value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
	[DataContract]
	public sealed class TaskResponse : BaseTorroRenResponse
	{
		[DataMember]
		public List<Task> Tasks { get; set; }

		[DataMember]
		public Dictionary<string, string> ConfigUpdateErrors { get; set; }

		[DataMember]
		public long Logged { get; set; }

		/// <summary>
		/// False for a null list as well as an empty one, so callers need not null-check Tasks
		/// first.
		/// </summary>
		public bool HasTasks
		{
			get { return (this.Tasks != null && this.Tasks.Any()); }
		}
	}
}
