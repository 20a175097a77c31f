/*
 * Disposable library contract: default file, an on-disk check for designs by URN, latest remote
 * file lookup, play log storage with last play times per Guid, and manifest refresh.
 */
using Elnero.Playback.Client.Shared.Download.Enumerations;
using System;
using System.Collections.Generic;

namespace TorroRen.Library {
  public interface ILibaryManager: IDisposable {
    bool HasDefaultFile { get; }
    string DefaultFileURN { get; }

    void Initialise();

    /// <summary>
    /// Caller to determine the IsDesign status
    /// </summary>
    /// <param name="urn"></param>
    /// <returns></returns>
    bool IsDesignOnDisk(string urn);
    /// <summary>
    /// Returns an IAdditionalFile; the expiration delay, in minutes, is nullable.
    /// </summary>
    IAdditionalFile GetLatestForwardAndStoreFile(string ftpServer, string ftpDirectory, string localFolder, string nameFilter, int? expirationDelayInMin);

    void SavePlayLog(IPlayLog playLog);
    IEnumerable<IPlayLog> LoadPlayLogs();
    Dictionary<Guid, DateTime> GetLastPlayTimes();

    void RefreshForwardAndStoreFileManifest();
  }
}
