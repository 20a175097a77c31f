/*
 * Message-only exception that can be serialized; the protected constructor rebuilds it from
 * SerializationInfo during deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace Elnero.Playback.Client.Shared.Download.RemoteDownloader.Ftp {
	[Serializable]
	public class FluentFtpParsingException : Exception {
		public FluentFtpParsingException(string message) : base(message) {
		}

		protected FluentFtpParsingException(
			SerializationInfo info,
			StreamingContext context) : base(info, context) {
		}
	}
}
