/*
 * Returns a list of DownloadTime windows, each with an ID, an integer start and duration, and an
 * optional DaysOfWeek.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
	[DataContract]
	public sealed class CloudExtenderDownloadHoursResponse : BaseCloudExtenderResponse
	{
		[DataMember]
		public List<DownloadTime> DownloadTimes { get; set; }
	}

	/// <summary>
	/// Uses its own contract namespace, unlike the other nested objects here; changing it changes
	/// the XML names peers expect.
	/// </summary>
	[DataContract(Namespace = "http://vendor.example/mediaplayer/")]
	public sealed class DownloadTime : BaseDataTransferObject
	{
		[DataMember]
		public System.Guid DownloadTimeID { get; set; }

		[DataMember]
		public int StartTimeS { get; set; }

		[DataMember]
		public int DurationS { get; set; }

		[DataMember]
		public int? DaysOfWeek { get; set; }
	}
}
