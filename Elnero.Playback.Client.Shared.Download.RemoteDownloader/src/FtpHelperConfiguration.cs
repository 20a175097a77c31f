using System;

namespace Elnero.Playback.Client.Shared.Download.RemoteDownloader.Ftp {
	/// <summary>
	/// Settings the player hands to the FtpDownloader's helper factory before asking for a helper.
	/// </summary>
	[Serializable]
	public class FtpHelperConfiguration {
		public bool UseModify { get; set; }

		public string ProxyHost { get; set; }

		public int ProxyPort { get; set; }

		public string ProxyUsername { get; set; }

		public string ProxyPassword { get; set; }

		public bool WithExtraLogs { get; set; }
	}
}
