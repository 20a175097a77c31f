/*
 * Response wrapping one LocationInfo object, which is null when the element is not sent.
 */
using System.Runtime.Serialization;

namespace TorroRen.Common {

	[DataContract]
	public sealed class LocationAwarenessResponse : BasePlayerResponse {

		[DataMember]
		public LocationInfo LocationInfo { get; set; }

	}

}
