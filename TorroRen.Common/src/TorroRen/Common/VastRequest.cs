using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
	/// <summary>
	/// Request carrying an endpoint URL, content that lists unit Guids, and headers as string
	/// pairs.
	/// </summary>
	[DataContract]
	public sealed class VastRequest : BasePlayerRequest
	{
		[DataMember]
		public string EndpointUrl { get; set; }

		[DataMember]
		public VastRequestContent Content { get; set; }

		/// <summary>
		/// Typed as an interface, so the serializer chooses the concrete dictionary it builds when
		/// deserializing.
		/// </summary>
		[DataMember]
		public IDictionary<string, string> Headers { get; set; } // more to support vast 3.0
	}
}
