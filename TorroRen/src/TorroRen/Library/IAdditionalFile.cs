/*
 * Describes an additional file: its Guid and name, local folder, server access details and
 * protocol, checksum, modification time, download state, and media size and duration.
 */
using Elnero.Playback.Client.Shared.Communication;
using System;

namespace TorroRen.Library {
  public interface IAdditionalFile: IChecksumVerifiable {

    Guid FileID { get; set; }
    string FileName { get; set; }
    string LocalFolder { get; set; }
    string FtpServer { get; set; }
    string FtpUsername { get; set; }
    string FtpPassword { get; set; }
    string FtpDirectory { get; set; }
    Protocol Protocol { get; set; }
    string Checksum { get; set; }
    DateTime LastModifiedOnUtc { get; set; }
    bool IsDownloaded { get; set; }
    /// <summary>
    /// Hides the inherited URN with a read-only declaration of its own.
    /// </summary>
    new string URN { get; }
    bool GetFileInfo { get; set; }

    int DurationInMs { get; set; } //duration is in miliSeconds
    int Height { get; set; }
    int Width { get; set; }
  }
}
