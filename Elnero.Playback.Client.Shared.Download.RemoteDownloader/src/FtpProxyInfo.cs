using System;

namespace Elnero.Playback.Client.Shared.Download.RemoteDownloader.Ftp {
	[Serializable]
	public class FtpProxyInfo {
		public string ProxyType { get; set; }

		public string Host { get; set; }

		public int Port { get; set; }

		public string Username { get; set; }

		public string Password { get; set; }
	}
}
