using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
	/// <summary>
	/// Response with an endpoint URL and a list of ads kept as plain strings.
	/// </summary>
	[DataContract]
	public sealed class VastResponse : BasePlayerResponse
	{
		[DataMember]
		public string EndpointUrl { get; set; }

		[DataMember]
		public List<string> VastAds { get; set; }
	}
}
