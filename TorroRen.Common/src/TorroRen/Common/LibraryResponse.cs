/*
 * Response holding a single long Played value and no other members.
 */
using System.Runtime.Serialization;

namespace TorroRen.Common {

	[DataContract]
	public sealed class LibraryResponse : BasePlayerResponse {

		[DataMember]
		public long Played { get; set; }

	}

}
