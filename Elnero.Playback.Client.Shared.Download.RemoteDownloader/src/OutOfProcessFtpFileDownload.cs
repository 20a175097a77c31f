using System;

namespace Elnero.Playback.Client.Shared.Download.RemoteDownloader.Ftp {
	/// <summary>
	/// One file for the FtpDownloader to fetch from FtpServer/FtpDirectory/FileName into TempPath.
	/// </summary>
	[Serializable]
	public class OutOfProcessFtpFileDownload {
		public string TempPath { get; set; }

		public Guid FileID { get; set; }

		public string Checksum { get; set; }

		public string FileName { get; set; }

		public long BytesDownloaded { get; set; }

		public string FtpServer { get; set; }

		public string FtpUsername { get; set; }

		public string FtpPassword { get; set; }

		public string FtpDirectory { get; set; }

		public string LocalFolder { get; set; }

		public FtpEncryption Protocol { get; set; }
	}
}
