/*
 * Serializable description of one file to fetch and store. It holds the FTP server, username,
 * password, remote directory and protocol, the local folder and file name, a checksum string and a
 * UTC modification time. It also has a GetFileInfo flag and integer duration in milliseconds,
 * height and width. No member is validated or derived here.
 */
using System;
using System.Runtime.Serialization;

namespace TorroRen.Common {

	[DataContract(Namespace = "http://www.splash-network.example/splashnetplayer/")]
	public sealed class ForwardAndStoreFile : BaseDataTransferObject {

		[DataMember]
		public Guid FileID { get; set; }
		[DataMember]
		public string FTPServer { get; set; }
		[DataMember]
		public string FTPUsername { get; set; }
		[DataMember]
		public string FTPPassword { get; set; }
		[DataMember]
		public string FTPDirectory { get; set; }
		[DataMember]
		public string Protocol { get; set; }
		[DataMember]
		public string LocalFolder { get; set; }
		[DataMember]
		public string FileName { get; set; }
		[DataMember]
		public string Checksum { get; set; }
		[DataMember]
		public DateTime LastModifiedOnUtc { get; set; }

		[DataMember]
		public bool GetFileInfo { get; set; }
		[DataMember]
		public int DurationInMs { get; set; }
		[DataMember]
		public int Height { get; set; }
		[DataMember]
		public int Width { get; set; }

	}

}
