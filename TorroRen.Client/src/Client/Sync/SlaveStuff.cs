using System;

namespace TorroRen.Client.Sync
{
    /// <summary>
    /// What a zone presenter keeps while its zone is a slave: the timers that notice a silent master.
    /// </summary>
    public class SlaveStuff
    {
        public readonly object generatePlaylistMutex = new object();

        /// <summary>
        /// Milliseconds without a message from the master (which sends a heartbeat every 2 s) before
        /// this slave takes over.
        /// </summary>
        public int heartbeatMaxLatency = 10000;

        public System.Timers.Timer masterHeartbeatExpiredTimer;
        public System.Timers.Timer masterPlayExpiredTimer;

        public DateTime lastHeartbeatSentBack = DateTime.MinValue;
        public int lastQueuedDesignDurationMs;
    }
}
