/*
 * Tracks consecutive empty answers per ad request URL in one dictionary guarded by a single lock,
 * so CanCallAdProvider, AddFailedAttempts and ResetFailedAttempts may be called from different
 * threads. The calls form a cycle: ask CanCallAdProvider before a request, then report an empty
 * answer with AddFailedAttempts or a filled one with ResetFailedAttempts. Failure times and checks
 * both read the injected clock, so the delay is measured on one time source.
 */
using System;
using System.Collections.Generic;
using Elnero.Playback.Shared.Clock;
using TorroRen.Playlist.Models;

namespace TorroRen.Playlist
{
    /// <summary>
    /// Backs off from an ad provider that keeps answering with no ad: after n consecutive empty
    /// answers the provider is not called again for 2^n seconds (at most MaxDelaySeconds). A
    /// non-empty answer resets the count.
    /// </summary>
    public class AdProviderExponentialDelayManager
    {
        /// <summary>
        /// Cap on the wait: 2^8 is 256 seconds but 2^9 is 512, so from the ninth consecutive empty
        /// answer on the wait stays at 300 seconds.
        /// </summary>
        private const int MaxDelaySeconds = 300;
        private readonly IClock _clock;
        private readonly Dictionary<string, AdProviderFailedAttempt> _failedAttempts = new Dictionary<string, AdProviderFailedAttempt>();
        private readonly object _mutex = new object();

        public AdProviderExponentialDelayManager(IClock clock)
        {
            _clock = clock;
        }

        public bool CanCallAdProvider(string adRequestUrl)
        {
            lock (_mutex)
            {
                AdProviderFailedAttempt attempt;
                // A null URL, an unknown URL or a zero count allows the call at once; null URLs
                // are never recorded either.
                if (adRequestUrl == null || !_failedAttempts.TryGetValue(adRequestUrl, out attempt) || attempt.FailedAttemptCount == 0)
                    return true;

                // Example: after 3 empty answers the wait is 2^3 = 8 seconds from the last one;
                // after 10 it is min(1024, 300) = 300 seconds.
                var delay = TimeSpan.FromSeconds(Math.Min(Math.Pow(2, attempt.FailedAttemptCount), MaxDelaySeconds));
                return _clock.Now >= attempt.LastAttempt.Add(delay);
            }
        }

        public void AddFailedAttempts(string adRequestUrl)
        {
            if (adRequestUrl == null)
                return;

            lock (_mutex)
            {
                AdProviderFailedAttempt attempt;
                if (!_failedAttempts.TryGetValue(adRequestUrl, out attempt))
                {
                    attempt = new AdProviderFailedAttempt();
                    _failedAttempts.Add(adRequestUrl, attempt);
                }

                // Each empty answer raises the count and restamps the time, so the wait is always
                // measured from the latest failure.
                attempt.FailedAttemptCount++;
                attempt.LastAttempt = _clock.Now;
            }
        }

        public void ResetFailedAttempts(string adRequestUrl)
        {
            if (adRequestUrl == null)
                return;

            lock (_mutex)
            {
                // Removing the entry rather than zeroing it also keeps the dictionary from holding
                // URLs that answer again; removing an unknown URL does nothing.
                _failedAttempts.Remove(adRequestUrl);
            }
        }
    }
}
