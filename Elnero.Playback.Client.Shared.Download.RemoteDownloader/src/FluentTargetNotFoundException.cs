/*
 * Serializable exception carrying only a message, built like the parsing exception; the protected
 * constructor restores it when deserialized.
 */
using System;
using System.Runtime.Serialization;

namespace Elnero.Playback.Client.Shared.Download.RemoteDownloader.Ftp {
	[Serializable]
	public class FluentTargetNotFoundException : Exception {
		public FluentTargetNotFoundException(string message) : base(message) {
		}

		protected FluentTargetNotFoundException(
			SerializationInfo info,
			StreamingContext context) : base(info, context) {
		}
	}
}
