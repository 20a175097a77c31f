/*
 * Holds player status for monitoring: local UTC time, version, hardware key, primary MAC address
 * and start time.
 */
using System;

namespace TorroRen.Management
{
    public class PlayerMonitoringInfo
    {
        public DateTime LocalUtcTime { get; set; }

        public string Version { get; set; }

        public string HardwareKey { get; set; }

        public string PrimaryMACAddress { get; set; }

        public DateTime StartedSinceUtcTime { get; set; }
    }
}
