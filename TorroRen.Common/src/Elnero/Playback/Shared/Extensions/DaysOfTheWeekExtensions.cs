/*
 * Defines a flags enum that gives Monday to Sunday one bit each, and extensions that read an
 * integer day mask. Checked tests a single DayOfWeek bit, and Days expands a mask lazily into its
 * set flags.
 */
using System;
using System.Collections.Generic;

namespace Elnero.Playback.Shared.Extensions
{
    /// <summary>
    /// Monday is bit 1 and Sunday is bit 64; All is 127, the union of all seven bits, and None is
    /// 0.
    /// </summary>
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
        All = 127
    }

    public static class DaysOfTheWeekExtensions
    {
        /// <summary>
        /// Tests the bit 2 to the power of the DayOfWeek value, where Sunday is 0 and Saturday is
        /// 6. For example, Wednesday (3) tests bit value 8. Both sides must match, so only that one
        /// bit matters.
        /// </summary>
        public static bool Checked(this int dayMask, DayOfWeek day)
        {
            return (dayMask & (int) Math.Pow(2, (int) day)) == (int) Math.Pow(2, (int) day);
        }

        /// <summary>
        /// Yields the set day flags from Monday to Sunday; bits above 64 are ignored. For example,
        /// mask 5 yields Monday and Wednesday, and mask 0 yields nothing.
        /// </summary>
        public static IEnumerable<DaysOfTheWeek> Days(this int dayMask)
        {
            if ((dayMask & (int) DaysOfTheWeek.Monday) > 0)
            {
                yield return DaysOfTheWeek.Monday;
            }

            if ((dayMask & (int) DaysOfTheWeek.Tuesday) > 0)
            {
                yield return DaysOfTheWeek.Tuesday;
            }

            if ((dayMask & (int) DaysOfTheWeek.Wednesday) > 0)
            {
                yield return DaysOfTheWeek.Wednesday;
            }

            if ((dayMask & (int) DaysOfTheWeek.Thursday) > 0)
            {
                yield return DaysOfTheWeek.Thursday;
            }

            if ((dayMask & (int) DaysOfTheWeek.Friday) > 0)
            {
                yield return DaysOfTheWeek.Friday;
            }

            if ((dayMask & (int) DaysOfTheWeek.Saturday) > 0)
            {
                yield return DaysOfTheWeek.Saturday;
            }

            if ((dayMask & (int) DaysOfTheWeek.Sunday) > 0)
            {
                yield return DaysOfTheWeek.Sunday;
            }

            // All is yielded only after the seven single days, and only when every one of the
            // seven bits is set; mask 127 therefore yields eight values.
            if ((dayMask & (int) DaysOfTheWeek.All) == (int) DaysOfTheWeek.All)
            {
                yield return DaysOfTheWeek.All;
            }
        }
    }
}
