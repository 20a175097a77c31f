/*
 * Lifecycle states that download processors assign to a file download.
 */
namespace Elnero.Playback.Client.Shared.Download.Enumerations
{
    public enum FileDownloadStatus
    {
        NotStarted,
        InProgress,
        Cancelled,
        Failed,
        Completed
    }
}
