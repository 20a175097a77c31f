/*
 * Holds network status for monitoring: the times of the last refresh and check-ins as nullable UTC
 * values, plus the download queue and retry queue as file entries.
 */
using System;
using System.Collections.Generic;

namespace TorroRen.Management
{
    public class NetworkMonitoringInfo
    {
        public DateTime? LastForwardAndStoreRefreshUtcTime { get; set; }
        public DateTime? LastPlayoutCheckInUtcTime { get; set; }
        public DateTime? LastEmergencyMessageCheckIUtcTime { get; set; }
        public DateTime? LastVersionUpgradeLookupCheckInUtcTime { get; set; }
        public List<FileDownloadMonitoringInfo> DownloadQueue { get; set; }
        public List<FileDownloadMonitoringInfo> RetryDownloadQueue { get; set; }
    }
}
