/*
 * Serializable emergency message for a zone with two windows, override and append. Each window is
 * a flag plus 64-bit start and end values, and the message also holds a bundle, spot length and
 * saturation.
 */
using System;
using System.Runtime.Serialization;

namespace TorroRen.Common {

	[DataContract(Namespace = "http://www.vendor-systems.example/splashplayer/")]
	public sealed class EmergencyMessage : BaseDataTransferObject {

		[DataMember]
		public Guid EmergencyMessageID { get; set; }
		[DataMember]
		public Guid ZoneID { get; set; }
		[DataMember]
		public bool OverrideLoop { get; set; }
		[DataMember]
		public Int64 OverrideLoopStartUTC { get; set; }
		[DataMember]
		public Int64 OverrideLoopEndUTC { get; set; }
		[DataMember]
		public bool AppendLoop { get; set; }
		[DataMember]
		public Int64 AppendLoopStartUTC { get; set; }
		[DataMember]
		public Int64 AppendLoopEndUTC { get; set; }

		[DataMember]
		public Guid BundleID { get; set; }
		[DataMember]
		public int SpotLength { get; set; }
		[DataMember]
		public float Saturation { get; set; }

		/// <summary>
		/// These two lack [DataMember], so they are never serialized and are 0 after
		/// deserialization until set locally.
		/// </summary>
		public int CanvasLayoutWidth { get; set; }
		public int CanvasLayoutHeight { get; set; }

	}

}
