/*
 * Identity and clock fields for one-way requests, matching the first fields of BaseTorroRenRequest
 * but built on Agatha's OneWayRequest.
 */
using System;
using System.Runtime.Serialization;
using Agatha.Common;

namespace TorroRen.Common
{
	[DataContract]
	public abstract class BaseTorroRenOneWayRequest : OneWayRequest
	{
		[DataMember]
		public Guid? CloudExtenderID { get; set; }

		[DataMember]
		public Guid? PlayerID { get; set; }

		[DataMember]
		public int UtcOffset { get; set; }

		[DataMember]
		public long LocalTime { get; set; }
	}
}
