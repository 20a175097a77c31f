/*
 * Library request sending a list of play logs. Each log names a design and holds a list of long
 * Played values and optional booking, zone and take-over GUIDs.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TorroRen.Common {

	[DataContract]
	public sealed class LibraryRequest : BasePlayerRequest {

		[DataMember]
		public List<PlayLog> PlayLogs { get; set; }

	}

	[DataContract(Namespace = "http://www.splash-network.example/splashnetplayer/")]
	public sealed class PlayLog : BaseDataTransferObject {

		[DataMember]
		public System.Guid DesignID { get; set; }
		/// <summary>
		/// Nullable GUIDs: null means absent, which is distinct from Guid.Empty.
		/// </summary>
		[DataMember]
		public System.Guid? BookingID { get; set; }
		[DataMember]
		public IList<long> Played { get; set; }
		[DataMember]
		public System.Guid? ZoneID { get; set; }
		[DataMember]
		public System.Guid? TakeOverID { get; set; }

	}

}
