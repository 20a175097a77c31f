using System;

namespace Elnero.Playback.Client.Shared.Download.RemoteDownloader.Ftp {
	/// <summary>
	/// How the FtpDownloader connects: Ftp is plain FTP, Ftps explicit FTP over TLS.
	/// </summary>
	[Serializable]
	public enum FtpEncryption {
		None,
		Ftp,
		Ftps
	}
}
