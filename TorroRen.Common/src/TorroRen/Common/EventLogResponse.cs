/*
 * Returns one long value, Logged, with the base response fields.
 */
using System.Runtime.Serialization;

namespace TorroRen.Common
{
	[DataContract]
	public sealed class EventLogResponse : BaseTorroRenResponse
	{
		[DataMember]
		public long Logged { get; set; }
	}
}
