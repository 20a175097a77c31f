/*
 * Player request that carries only a list of primary key GUIDs for a dynamic content refresh.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TorroRen.Common {

	[DataContract]
	public sealed class DynamicContentRefreshRequest : BasePlayerRequest {

		[DataMember]
		public List<Guid> PrimaryKeyIDs { get; set; }

	}

}
