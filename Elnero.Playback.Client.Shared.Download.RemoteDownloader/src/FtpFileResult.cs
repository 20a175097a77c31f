using System;

namespace Elnero.Playback.Client.Shared.Download.RemoteDownloader.Ftp {
	[Serializable]
	public class FtpFileResult {
		public string Filename { get; set; }

		public string Path { get; set; }

		public DateTime? Timestamp { get; set; }

		public bool UsePreciseCheck { get; set; }

		public bool IsForwardAndPlayFile { get; set; }
	}
}
