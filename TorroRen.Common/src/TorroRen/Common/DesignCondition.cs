/*
 * Serializable condition attached to a design through DesignID: an operator ID, a string Value, a
 * dynamic content type ID and the IsLogicalOperatorAnd flag. Value stays a string, and nothing
 * here parses or checks it.
 */
using System;
using System.Runtime.Serialization;

namespace TorroRen.Common {

	[DataContract(Namespace = "http://www.vendor-systems.example/splashplayer/")]
	public sealed class DesignCondition : BaseDataTransferObject {

		[DataMember]
		public Guid DesignConditionID { get; set; }
		[DataMember]
		public Guid DesignID { get; set; }
		[DataMember]
		public string Link { get; set; }
		[DataMember]
		public string Properties { get; set; }
		[DataMember]
		public Guid DesignConditionOperatorID { get; set; }
		[DataMember]
		public string Value { get; set; }
		[DataMember]
		public Guid DynamicContentTypeID { get; set; }
		[DataMember]
		public bool IsLogicalOperatorAnd { get; set; }

	}
}
