namespace Elnero.Playback.Client.Shared.Download.RemoteDownloader.Ftp {
	/// <summary>
	/// The FtpDownloader's "helperFactory" service; SetConfiguration before GetFtpHelper.
	/// </summary>
	public interface IRemoteFtpHelperFactory {
		IRemoteFtpHelper GetFtpHelper();

		void SetConfiguration(FtpHelperConfiguration helperConfiguration);
	}
}
