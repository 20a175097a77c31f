/*
 * Describes one stored file and its remote source. Identity is FileID alone, so equality and
 * hashing ignore every other property, and sets or Distinct treat two versions of one file as the
 * same.
 */
using System;
using Elnero.Playback.Client.Shared.Communication;

namespace Elnero.Playback.Client.Shared.ForwardAndStore.Models
{
    public class ForwardAndStoreFile : IEquatable<ForwardAndStoreFile>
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

		/// <summary>
		/// Joins LocalFolder and FileName with a slash, so "media" and "a.mp4" give "media/a.mp4";
		/// a null part becomes empty, so a null LocalFolder gives "/a.mp4".
		/// </summary>
		public string Urn
        {
            get { return LocalFolder + "/" + FileName; }
        }

        public bool Equals(ForwardAndStoreFile other)
        {
            if (other == null)
                return false;
            return FileID == other.FileID;
        }

        public override int GetHashCode()
        {
            return FileID.GetHashCode();
        }
    }
}
