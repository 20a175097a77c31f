using System;
using System.Collections.Generic;

namespace Elnero.Playback.Client.Shared.Download.RemoteDownloader.Ftp {
	/// <summary>
	/// An FTP connection held in the FtpDownloader, given by <see cref="IRemoteFtpHelperFactory"/>.
	/// </summary>
	public interface IRemoteFtpHelper : IDisposable {
		void Connect(string host, string userName, string password, FtpEncryption protocol);

		void Disconnect();

		DateTime? GetFileLastModifiedDateTime(string fileName);

		// Patterns go as strings: Regex does not serialize over Remoting.
		IEnumerable<FtpFileResult> GetFilesWithLastModifiedDateBulk(string directory, bool recursive, IList<string> fileSearch);
	}
}
