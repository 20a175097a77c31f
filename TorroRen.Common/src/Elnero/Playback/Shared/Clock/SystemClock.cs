/*
 * Implements the clock by reading the system clock afresh on each property access; it holds no
 * state, so the one shared static instance can serve every caller.
 */
using System;

namespace Elnero.Playback.Shared.Clock
{
    public class SystemClock : IClock
    {
        public static readonly IClock Instance = new SystemClock();

        public DateTime Today
        {
            get { return DateTime.Today; }
        }

        public DateTime Now
        {
            get { return DateTime.Now; }
        }

        public DateTime UtcNow
        {
            get { return DateTime.UtcNow; }
        }
    }
}
