/*
 * Request for an HTTP GET: the target Url and a header map from name to value.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TorroRen.Common {

	[DataContract]
	public sealed class HttpGetRequest : BasePlayerRequest {

		[DataMember]
		public string Url { get; set; }
		[DataMember]
		public IDictionary<string, string> Headers { get; set; }

	}
}
