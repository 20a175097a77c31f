/*
 * Describes a file fetched from a remote server and stored in a local folder, with its connection
 * details and media attributes, identified by FileID.
 */
using System;
using TorroRen.ServiceStack;
using Elnero.Playback.Client.Shared.Communication;

namespace TorroRen.Library
{
	public class ForwardAndStoreFile : IForwardAndStoreFile, IEquatable<IForwardAndStoreFile>, IChecksumVerifiable
	{
		public Guid FileID { get; set; }

		public string FtpServer { get; set; }
		public string FtpUsername { get; set; }
		public string FtpPassword { get; set; }
		public string FtpDirectory { get; set; }
		public Protocol Protocol { get; set; }

		public string FileName { get; set; }
		public string LocalFolder { get; set; }
		public string Checksum { get; set; }
		public bool IsDownloaded { get; set; }

		public DateTime LastModifiedOnUtc { get; set; }

		public bool GetFileInfo { get; set; }

		public int DurationInMs { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }

		public string URN
		{
			// Joins folder and name with "/"; for example, "media" and "clip.mp4" give
			// "media/clip.mp4".
			get { return LocalFolder + "/" + FileName; }
		}

		public bool IsAvailable
		{
			// Asks the library service on each read, so the result follows the current disk state.
			get { return ServiceManager.LibraryService.IsDesignOnDisk(URN); }
		}

		public bool Equals(IForwardAndStoreFile other)
		{
			if (ReferenceEquals(null, other))
				return false;

			// Only FileID counts, so two instances with different folders or checksums but the
			// same ID are equal.
			return (FileID == other.FileID);
		}

		public override int GetHashCode()
		{
			return FileID.GetHashCode();
		}
	}
}
