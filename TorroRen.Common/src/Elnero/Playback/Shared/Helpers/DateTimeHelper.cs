/*
 * Decides whether a moment falls inside a daily window made of a day-of-week mask, a start offset
 * in seconds after midnight and a duration in seconds. The day is checked first, then the window
 * is built on the moment's own date.
 */
using Elnero.Playback.Shared.Extensions;
using System;
using System.Linq;

namespace Elnero.Playback.Shared.Helpers
{
    public class DateTimeHelper
    {
        /// <summary>
        /// 86400, the number of seconds in one day; a duration equal to this means the whole rest
        /// of the day.
        /// </summary>
        public static readonly int SecondsAtMidnight = 24 * 60 * 60;

        /// <summary>
        /// Example: start 3600 and duration 7200 give 01:00 to 03:00, so 02:30 and 03:00 return
        /// true and 03:00:01 returns false. The window is anchored to the moment's own date, so
        /// with start 23:00 and duration 7200, the time 00:30 is compared with that day's 23:00 and
        /// returns false.
        /// </summary>
        public static bool IsInTimeRange(DateTime time, DaysOfTheWeek dow, int startTimeS, int durationS)
        {
            if (dow == DaysOfTheWeek.None)
            {
                return false;
            }

            if (!IsDayOfWeekChecked(dow, time.DayOfWeek))
            {
                return false;
            }
            
            // Adding seconds to the date's midnight lets an offset past 86400 spill into the next
            // calendar date.
            var targetStartTime = time.Date.AddSeconds(startTimeS);
            var targetEndTime = targetStartTime.AddSeconds(durationS);
            
            // The start is inclusive, and this test runs before the full-day shortcut, so a
            // full-day item still waits for its start time.
            if (time < targetStartTime)
            {
                return false;
            }

            // always play the item
            if (durationS == SecondsAtMidnight)
            {
                return true;
            }

            // The end is inclusive: a moment equal to the end still counts as in range.
            if (time > targetEndTime)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Goes through EnumHelper.EnumHasFlag, which requires every bit of the second argument to
        /// be present in the first. The All branch therefore needs all seven bits, and each later
        /// branch needs its own single bit to be set and the day to match.
        /// </summary>
        private static bool IsDayOfWeekChecked(DaysOfTheWeek dow, DayOfWeek day)
        {
            if (EnumHelper.EnumHasFlag(dow, DaysOfTheWeek.All))
            {
                return true;
            }

            if (day == DayOfWeek.Monday && EnumHelper.EnumHasFlag(dow, DaysOfTheWeek.Monday))
            {
                return true;
            }

            if (day == DayOfWeek.Tuesday && EnumHelper.EnumHasFlag(dow, DaysOfTheWeek.Tuesday))
            {
                return true;
            }

            if (day == DayOfWeek.Wednesday && EnumHelper.EnumHasFlag(dow, DaysOfTheWeek.Wednesday))
            {
                return true;
            }

            if (day == DayOfWeek.Thursday && EnumHelper.EnumHasFlag(dow, DaysOfTheWeek.Thursday))
            {
                return true;
            }

            if (day == DayOfWeek.Friday && EnumHelper.EnumHasFlag(dow, DaysOfTheWeek.Friday))
            {
                return true;
            }

            if (day == DayOfWeek.Saturday && EnumHelper.EnumHasFlag(dow, DaysOfTheWeek.Saturday))
            {
                return true;
            }

            if (day == DayOfWeek.Sunday && EnumHelper.EnumHasFlag(dow, DaysOfTheWeek.Sunday))
            {
                return true;
            }
            
            return false;
        }
    }
}
