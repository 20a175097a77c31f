/*
 * Player response returning a list of DynamicContentRefreshValue records, each carrying its own
 * PrimaryKeyID.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TorroRen.Common {

	[DataContract]
	public sealed class DynamicContentRefreshResponse : BasePlayerResponse {

		[DataMember]
		public List<DynamicContentRefreshValue> DynamicContentRefreshValues { get; set; } 

	}

}
