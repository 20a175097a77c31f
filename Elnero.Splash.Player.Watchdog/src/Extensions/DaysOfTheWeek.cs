/*
 * Defines a Monday-first weekday bit mask and extension methods that read such a mask held in a
 * plain int.
 */
using System;
using System.Collections.Generic;

namespace Elnero.Splash.Player.Watchdog.Extensions
{
    [Flags]
    public enum DaysOfTheWeek
    {
        None = 0,
        Monday = 1,
        Tuesday = 2,
        Wednesday = 4,
        Thursday = 8,
        Friday = 16,
        Saturday = 32,
        Sunday = 64,
        All = Monday + Tuesday + Wednesday + Thursday + Friday + Saturday + Sunday
    }

    public static class DaysOfTheWeekExtensions
    {
        public static bool Checked(this int dayMask, DayOfWeek day)
        {
            // DayOfWeek numbers Sunday as 0, so (day + 6) % 7 renumbers the days from Monday as 0
            // through Sunday as 6 before the power of two is taken; for Sunday, (0 + 6) % 7 = 6,
            // which gives bit 64.
            return (dayMask & (int)Math.Pow(2, ((int)day + 6) % 7)) == (int)Math.Pow(2, ((int)day + 6) % 7);
        }

        /// <summary>
        /// Yields each set day from Monday to Sunday, then also yields All when the low seven bits
        /// are all set, so mask 127 yields eight values; bits above 64 are ignored.
        /// </summary>
        public static IEnumerable<DaysOfTheWeek> Days(this int dayMask)
        {
            if ((dayMask & 1) > 0)
            {
                yield return DaysOfTheWeek.Monday;
            }
            if ((dayMask & 2) > 0)
            {
                yield return DaysOfTheWeek.Tuesday;
            }
            if ((dayMask & 4) > 0)
            {
                yield return DaysOfTheWeek.Wednesday;
            }
            if ((dayMask & 8) > 0)
            {
                yield return DaysOfTheWeek.Thursday;
            }
            if ((dayMask & 16) > 0)
            {
                yield return DaysOfTheWeek.Friday;
            }
            if ((dayMask & 32) > 0)
            {
                yield return DaysOfTheWeek.Saturday;
            }
            if ((dayMask & 64) > 0)
            {
                yield return DaysOfTheWeek.Sunday;
            }
            if ((dayMask & 127) == 127)
            {
                yield return DaysOfTheWeek.All;
            }
        }
    }
}
