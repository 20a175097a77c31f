/*
 * Internal design file adding a design Guid, download priority and folder name, and making the
 * inherited URN and checksum settable.
 */
using Elnero.Playback.Client.Shared.Download.Enumerations;
using System;

namespace TorroRen.Library {
  internal interface IDesignFile: IChecksumVerifiable {
    Guid DesignID { get; set; }
    new string URN { get; set; }
    new string Checksum { get; set; }

    FileDownloadPriority DownloadPriority { get; set; }
    string ExternalAdditionalFilesFolderName { get; set; }
  }
}
