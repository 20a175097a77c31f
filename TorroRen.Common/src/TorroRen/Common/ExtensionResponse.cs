/*
 * Reply counterpart of ExtensionRequest with the same three members: provider key, version and
 * string payload.
 */
using System;
using System.Runtime.Serialization;

namespace TorroRen.Common {

	[DataContract]
	public sealed class ExtensionResponse : BasePlayerResponse {

		[DataMember]
		public Guid RequestResponseProviderKey { get; set; }
		[DataMember]
		public int Version { get; set; }
		[DataMember]
		public string Payload { get; set; }

	}

}
