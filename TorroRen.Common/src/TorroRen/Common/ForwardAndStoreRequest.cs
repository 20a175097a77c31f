/*
 * Request type that adds no members beyond BasePlayerRequest.
 */
using System.Runtime.Serialization;

namespace TorroRen.Common {

	[DataContract]
	public sealed class ForwardAndStoreRequest : BasePlayerRequest {
	}

}
