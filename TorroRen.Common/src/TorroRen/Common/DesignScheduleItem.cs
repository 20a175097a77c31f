/*
 * Serializable schedule entry that links a design to a start time, a duration and an integer day,
 * with no range checks. The units differ: StartTimeInSeconds 3600 with DurationInMinutes 30 is a
 * 30-minute span that starts 3600 seconds in.
 */
using System;
using System.Runtime.Serialization;

namespace TorroRen.Common {
	
	[DataContract(Namespace = "http://www.vendor-systems.example/splashplayer/")]
	public sealed class DesignScheduleItem : BaseDataTransferObject {

		[DataMember]
		public Guid DesignScheduleItemID { get; set; }
		[DataMember]
		public Guid DesignID { get; set; }
		[DataMember]
		public int StartTimeInSeconds { get; set; }
		[DataMember]
		public int DurationInMinutes { get; set; }
		[DataMember]
		public int DayOfTheWeek { get; set; }

	}
}
