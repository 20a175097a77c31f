/*
 * One refreshed value: its key GUID, the value as a raw byte array and a last-modified time, all
 * serialized as data members.
 */
using System;
using System.Runtime.Serialization;

namespace TorroRen.Common {

	[DataContract(Namespace = "http://www.splash-network.example/splashnetplayer/")]
	public sealed class DynamicContentRefreshValue : BaseDataTransferObject {
	
		[DataMember]
		public Guid PrimaryKeyID { get; set; }
		[DataMember]
		public byte[] Value { get; set; }
		[DataMember]
		public DateTime LastModifiedOnUtc { get; set; }

	}

}
