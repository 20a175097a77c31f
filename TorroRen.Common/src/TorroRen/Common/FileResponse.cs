using System;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
	[DataContract]
	public sealed class FileResponse : BaseTorroRenResponse
	{
		[DataMember]
		public byte[] Bytes { get; set; }

		[DataMember]
		public int Length { get; set; }

		[DataMember]
		public bool LastChunk { get; set; }

		[DataMember]
		public bool StreamCompleted { get; set; }

		/// <summary>
		/// Gets or sets the file URI.
		/// </summary>
		/// <value>
		/// The file URI.
		/// </value>
		public Uri FileUri { get; set; }
	}
}
