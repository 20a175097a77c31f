/*
 * Layout request carrying a sequence of Display records, each a rectangle (X, Y, Width, Height), a
 * device name and a Primary flag.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TorroRen.Common {

	[DataContract]
	public sealed class LayoutRequest : BasePlayerRequest {

		[DataMember]
		public IEnumerable<Display> Displays { get; set; }

	}

	/// <summary>
	/// Unlike most records here, Display does not derive from BaseDataTransferObject.
	/// </summary>
	[DataContract(Namespace = "http://www.splash-network.example/splashnetplayer/")]
	public sealed class Display {

		[DataMember]
		public int Height { get; set; }
		[DataMember]
		public int Width { get; set; }
		[DataMember]
		public int X { get; set; }
		[DataMember]
		public int Y { get; set; }
		[DataMember]
		public string DeviceName { get; set; }
		[DataMember]
		public bool Primary { get; set; }

	}

}
