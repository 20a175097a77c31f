/*
 * Declares the coordinating contract over forward-and-store files: refresh timing (the last
 * refresh time and the next interval, given designs and a default), file lists overall, for a
 * player or for one FTP folder, and record upkeep. That upkeep covers marking files downloaded,
 * picking designs due for refresh, two save forms, syncing and purging records against the current
 * designs, and the longest design duration.
 */
using Elnero.Playback.Client.Shared.ForwardAndStore.Models;
using System;
using System.Collections.Generic;

namespace Elnero.Playback.Client.Shared.ForwardAndStore.Interfaces
{
    public interface IForwardAndStoreManager
    {
        Nullable<DateTime> GetLastRefreshUtcTime();

        TimeSpan GetNextInterval(List<Design> designs, TimeSpan defaultInterval);

        List<ForwardAndStoreFile> GetForwardAndStoreFiles();

        List<ForwardAndStoreFile> GetForwardAndStoreFilesForPlayer(Guid playerID);

        List<ForwardAndStoreFile> GetForwardAndStoreFilesForFolder(string ftpServer, string ftpFolder);
        void SetFilesAsDownloaded(List<ForwardAndStoreFile> files);
        
        List<Design> GetDesignsWithForwardAndStoreInfoDueToRefresh(List<Design> designs, List<ProgrammaticDesign> programmaticDesigns, TimeSpan defaultInterval);

        void SaveForwardAndStoreFiles(List<ForwardAndStoreFile> newFiles, bool setIsDownloadedFlag, bool mustClearRecords);

        void SaveForwardAndStoreFiles(List<Guid> filesToDelete, List<ForwardAndStoreFile> filesToUpdate, List<ForwardAndStoreFile> allFiles);

        void SyncForwardAndStoreFiles(List<Design> designs, List<ProgrammaticDesign> programmaticDesigns, TimeSpan defaultInterval);

        void PurgeOrphanedRecords(List<Design> designs, List<ProgrammaticDesign> programmaticDesigns, TimeSpan defaultInterval);

        int LongestDesignDurationMs { get; }
    }
}
