/*
 * Player response carrying a list of ForwardAndStoreFile entries, one record per file.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TorroRen.Common {

	[DataContract]
	public sealed class ForwardAndStoreResponse : BasePlayerResponse {

		[DataMember]
		public List<ForwardAndStoreFile> ForwardAndStoreFiles { get; set; }

	}

}
