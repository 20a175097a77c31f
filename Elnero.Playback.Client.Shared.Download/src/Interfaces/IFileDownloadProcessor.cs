/*
 * Contract for a per-file download worker. Start and Cancel drive it, and events pass along the
 * FileDownload as it starts, progresses, is cancelled, finishes or fails.
 */
using System;
using Elnero.Playback.Client.Shared.Download.Models;

namespace Elnero.Playback.Client.Shared.Download.Interfaces
{
    public interface IFileDownloadProcessor
    {
        FileDownload File { get; }
        event Action<FileDownload> OnStarted;
        event Action<FileDownload> OnCancelled;
        event Action<FileDownload> OnProgressChanged;
        event Action<FileDownload> OnFinished;
        event Action<FileDownload, Exception> OnError;

        bool Cancelled { get; }

        void Start();
        void Cancel();
    }
}
