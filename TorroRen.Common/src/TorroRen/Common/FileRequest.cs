using System;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
	[DataContract]
	public sealed class FileRequest : BaseTorroRenRequest
	{
		[DataMember]
		public Guid FileID { get; set; }

		///<summary>Unified Resource Name (URN)/ 
		///Unified Resource Identifier / Uniform Resource Locator (URL)</summary>
		[DataMember]
		public string URN { get; set; }

		[DataMember]
		public int ChunkSize { get; set; }

		[DataMember]
		public int ChunkIndex { get; set; }

		[DataMember]
		[Obsolete]
		public PlatformID? Platform { get; set; }

		///<summary>
		/// File Uri (URN) specifying the location within the temporary bucket to download from.
		/// </summary>
		public Uri TempUri { get; set; }

		/// <summary>
		/// File Uri (URN) specifying the preferred location directly to download from instead of the temp bucket.
		/// </summary>
		[DataMember]
		public Uri SourceUri { get; set; }

		[DataMember]
		public FileType FileType { get; set; }

		[DataMember]
		public string Checksum { get; set; }
	}
}
