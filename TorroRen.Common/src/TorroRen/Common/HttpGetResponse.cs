/*
 * Response carrying only the HTTP status code, serialized as the HttpStatusCode enum.
 */
using System.Net;
using System.Runtime.Serialization;

namespace TorroRen.Common {

	[DataContract]
	public sealed class HttpGetResponse : BasePlayerResponse {

		[DataMember]
		public HttpStatusCode StatusCode { get; set; }

	}

}
