using System;
using System.Collections.Generic;
using System.Threading;
using TorroRen.Client.Playlists;
using TorroRen.Playlist;
using TorroRen.Playlist.Interfaces;

namespace TorroRen.Client.Sync
{
    /// <summary>
    /// What a zone presenter keeps while its zone is the master: the queue and play threads and the
    /// events between them, the current loop, the timers and the slaves heard from.
    /// </summary>
    public class MasterStuff : IDisposable
    {
        /// <summary>
        /// How many times each UDP broadcast is sent.
        /// </summary>
        public static int UdpSpamCount = 5;

        public PlaylistProgrammaticContentManager PlaylistProgrammaticContentManager;
        public ClockSyncPlaylistRegenerator clockSyncPlaylistRegenerator;

        public Thread threadQueue;
        public Thread threadPlay;

        // Stop wakes both threads. The queue thread queues the first spot at once (QueueNext starts
        // set), then each time the playing spot nears its end; QueueReady tells that the last queued
        // spot has started playing. PlayReady is set once a spot is queued, PlayNext (auto reset)
        // starts the next play. ChangePlayCompleted (clock sync) holds queueing until a play is done.
        public readonly ManualResetEvent syncEventStop = new ManualResetEvent(false);
        public readonly ManualResetEvent syncEventQueueNext = new ManualResetEvent(true);
        public readonly ManualResetEvent syncEventQueueReady = new ManualResetEvent(false);
        public readonly ManualResetEvent syncEventPlayReady = new ManualResetEvent(false);
        public readonly AutoResetEvent syncEventPlayNext = new AutoResetEvent(false);
        public readonly ManualResetEvent syncEventChangePlayCompleted = new ManualResetEvent(true);

        public readonly WaitHandle[] syncEventsQueue = new WaitHandle[2];
        public readonly WaitHandle[] syncEventsPlay = new WaitHandle[2];
        public readonly WaitHandle[] SyncEventsChangePlayComplete = new WaitHandle[2];

        public ILoop currentLoop;
        public int? loopIterationNumber;

        public IExecution lastQueuedExecution;
        public int lastQueuedSpotLengthMs;

        public readonly List<int> executionUdpSyncPorts = new List<int>();
        public int executionUdpSyncPortsIndex;

        public System.Timers.Timer HeartbeatTimer;
        public System.Timers.Timer playExpiredTimer;
        public Guid SynchronizationSessionID;

        /// <summary>
        /// Slave zone IDs and when each was last heard from.
        /// </summary>
        public readonly Dictionary<Guid, DateTime> slaves = new Dictionary<Guid, DateTime>();

        public System.Timers.Timer clockSyncTimer;
        public readonly object clockSyncTimerLock = new object();
        public DateTime clockSyncNextTarget;
        public int clockSyncSpotLengthMs;

        /// <summary>
        /// The presenter stops the threads and timers first; this stops the programmatic content
        /// manager's timer.
        /// </summary>
        public void Dispose()
        {
            PlaylistProgrammaticContentManager?.Dispose();
        }
    }
}
