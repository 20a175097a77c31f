/*
 * Equatable record of a file's server access details and protocol, its local folder and name,
 * checksum, modification time, availability and download flags, and media size and duration.
 */
using Elnero.Playback.Client.Shared.Communication;
using System;
namespace TorroRen.Library {
  public interface IForwardAndStoreFile: IEquatable<IForwardAndStoreFile>, IChecksumVerifiable {
    Guid FileID { get; set; }
    string FtpServer { get; set; }
    string FtpUsername { get; set; }
    string FtpPassword { get; set; }
    string FtpDirectory { get; set; } 
    Protocol Protocol { get; set; }
    string LocalFolder { get; set; }
    string FileName { get; set; }
    string Checksum { get; set; }
    DateTime LastModifiedOnUtc { get; set; }
    bool GetFileInfo { get; set; }

    /// <summary>
    /// IsAvailable is read-only here, while IsDownloaded can be set.
    /// </summary>
    bool IsAvailable { get; }
    bool IsDownloaded { get; set; }
    /// <summary>
    /// Hides the inherited URN with a read-only declaration of its own.
    /// </summary>
    new string URN { get; }

    int DurationInMs { get; set; } //duration is in miliSeconds
    int Width { get; set; }
    int Height { get; set; }

  }
}
