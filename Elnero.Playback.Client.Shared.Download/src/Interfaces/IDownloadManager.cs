/*
 * Contract for a manager that queues FTP and HTTP file downloads. It exposes pending, active,
 * failed and group-waiting lists and raises events when single files or whole groups finish or
 * fail. RemoveFromDownloadQueue takes the design IDs to keep, and Close shuts the manager down.
 */
using System;
using System.Collections.Generic;
using Elnero.Playback.Client.Shared.Download.EventArgs;
using Elnero.Playback.Client.Shared.Download.Models;

namespace Elnero.Playback.Client.Shared.Download.Interfaces
{
    public interface IDownloadManager
    {
        event EventHandler<FileDownloadEventArgs> OnFileDownloaded;
        event EventHandler<FileDownloadEventArgs> OnFileDownloadFailed;

        event EventHandler<FileDownloadGroupEventArgs> OnFileGroupDownloaded;
        event EventHandler<FileDownloadGroupEventArgs> OnFileGroupDownloadFailed;

        void Close();

        List<FileDownload> PendingDownloads { get; }
        List<FileDownload> ActiveDownloads { get; }
        List<FileDownload> FailedDownloads { get; }
        List<FileDownload> WaitingForWholeGroupDownloads { get; }

        void DownloadFile(FtpFileDownload file);
        void DownloadFiles(List<FtpFileDownload> files);
        void DownloadFile(HttpFileDownload file);
        void DownloadFiles(List<HttpFileDownload> files);

        void RemoveFromDownloadQueue(IList<Guid> designIDsToKeep);
    }
}
