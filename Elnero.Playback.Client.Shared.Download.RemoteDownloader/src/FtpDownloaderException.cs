/*
 * Serializable exception whose Wrap factory flattens an exception's inner-exception chain into one
 * message string and does not keep the original exception objects.
 */
using System;
using System.Runtime.Serialization;

namespace Elnero.Playback.Client.Shared.Download.RemoteDownloader.Ftp {
	[Serializable]
	public class FtpDownloaderException : Exception {
		private static string GetMessage(Exception exception) {
			if (exception == null) {
				return string.Empty;
			}
			// Recurses down InnerException, adding the arrow only between links: outer "A" with
			// inner "B" yields "A->B".
			return exception.Message + (exception.InnerException != null ? "->" : string.Empty) + GetMessage(exception.InnerException);
		}

		public static FtpDownloaderException Wrap(Exception exception) {
			if (exception == null) {
				throw new ArgumentNullException("exception");
			}

			return new FtpDownloaderException(GetMessage(exception));
		}

		public FtpDownloaderException(string message) : base(message) {
		}

		protected FtpDownloaderException(
			SerializationInfo info,
			StreamingContext context) : base(info, context) {
		}
	}
}
