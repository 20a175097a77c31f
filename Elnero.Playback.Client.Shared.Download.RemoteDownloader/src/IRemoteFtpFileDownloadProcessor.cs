namespace Elnero.Playback.Client.Shared.Download.RemoteDownloader.Ftp {
	/// <summary>
	/// The FtpDownloader's "fluentDownloader" service, reached over .NET Remoting.
	/// </summary>
	public interface IRemoteFtpFileDownloadProcessor {
		void Download(OutOfProcessFtpFileDownload download, FtpProxyInfo proxy);
	}
}
