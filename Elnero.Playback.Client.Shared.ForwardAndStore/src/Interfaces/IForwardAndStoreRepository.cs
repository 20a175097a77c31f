/*
 * Declares the storage operations behind forward-and-store files: reading records overall, for a
 * player or for a folder, deleting by file list or by folder, saving in two forms, marking files
 * downloaded, and reading or updating the last refresh time and the longest stored duration.
 */
using Elnero.Playback.Client.Shared.ForwardAndStore.Models;
using System;
using System.Collections.Generic;

namespace Elnero.Playback.Client.Shared.ForwardAndStore.Interfaces
{
    public interface IForwardAndStoreRepository
    {
        List<ForwardAndStoreFile> GetForwardAndStoreFiles();
        /// <summary>
        /// Returns FtpDirectoryInfo server and directory pairs, the type ReadDistinctFolders builds
        /// from SelectSqlDistinctFolders rows.
        /// </summary>
        List<FtpDirectoryInfo> GetForwardAndStoreFilesFtpFolders();

        List<ForwardAndStoreFile> GetForwardAndStoreFilesForFolder(
            string ftpServer,
            string ftpDirectory);

        void DeleteForwardAndStoreFiles(List<ForwardAndStoreFile> files);

        void DeleteForwardAndStoreFiles(string ftpServer, string ftpDirectory);

        void SaveForwardAndStoreFiles(List<ForwardAndStoreFile> files, bool mustClearRecords);
        
        void SaveForwardAndStoreFiles(List<Guid> filesToDelete, List<ForwardAndStoreFile> filesToUpdate);

        Nullable<DateTime> GetLastRefreshUtcTime();

        void UpdateLastRefreshUtcTime();

        void SetFilesAsDownloaded(List<ForwardAndStoreFile> files);

        List<ForwardAndStoreFile> GetForwardAndStoreFilesForPlayer(Guid playerID);

        int GetLongestForwardAndPlayDuration();
    }
}
