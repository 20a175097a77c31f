/*
 * Records how many times an ad provider failed and when it was last tried.
 */
using System;

namespace TorroRen.Playlist.Models
{
    public class AdProviderFailedAttempt
    {
        public DateTime LastAttempt { get; set; }

        public int FailedAttemptCount { get; set; }
    }
}
