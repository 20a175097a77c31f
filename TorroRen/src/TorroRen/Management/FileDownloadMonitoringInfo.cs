/*
 * Holds a name and a type string for one download-queue entry.
 */
namespace TorroRen.Management
{
    public class FileDownloadMonitoringInfo
    {
        public string FileName { get; set; }
        public string Type { get; set; }
    }
}
