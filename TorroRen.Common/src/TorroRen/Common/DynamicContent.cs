/*
 * Serializable placement and styling record for one dynamic content element of a design. It holds
 * its type, link and properties, an integer rectangle (X, Y, Width, Height), colours, fill and
 * resize flags, font settings and alignment strings. Every property carries [DataMember], so the
 * data contract serializer writes and reads all of them, and no defaults or validation are
 * applied.
 */
using System;
using System.Runtime.Serialization;

namespace TorroRen.Common {

	[DataContract(Namespace = "http://www.vendor-systems.example/splashplayer/")]
	public sealed class DynamicContent : BaseDataTransferObject {

		[DataMember]
		public Guid DynamicContentID { get; set; }
		[DataMember]
		public Guid DesignID { get; set; }
		[DataMember]
		public Guid DynamicContentTypeID { get; set; }
		[DataMember]
		public string Link { get; set; }
		[DataMember]
		public string Properties { get; set; }
		[DataMember]
		public int X { get; set; }
		[DataMember]
		public int Y { get; set; }
		[DataMember]
		public int Width { get; set; }
		[DataMember]
		public int Height { get; set; }
		/// <summary>
		/// Colours and alignments travel as raw strings; this class fixes no format for them.
		/// </summary>
		[DataMember]
		public string BgColor { get; set; }
		[DataMember]
		public string FgColor { get; set; }
		[DataMember]
		public bool BgFilled { get; set; }
		[DataMember]
		public bool IsDynamicallyResized { get; set; }
		[DataMember]
		public string FontFamily { get; set; }
		[DataMember]
		public int FontSize { get; set; }
		[DataMember]
		public bool Bold { get; set; }
		[DataMember]
		public bool Italic { get; set; }
		[DataMember]
		public string HztlAlign { get; set; }
		[DataMember]
		public string VertAlign { get; set; }

	}

}
