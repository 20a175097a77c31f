/*
 * Decides whether a moment lies in a window that opens startTimeS seconds after midnight on each
 * selected weekday and stays open for durationS seconds, including windows that run past midnight.
 * IsInTimeRange first checks the window opened today and then the one opened yesterday.
 * IsDayOfWeekChecked maps each DayOfWeek to its mask bit through EnumHelper.
 */
using Elnero.Splash.Player.Watchdog.Extensions;
using System;

namespace Elnero.Splash.Player.Watchdog.Helpers
{
    public class DateTimeHelper
    {
        public static readonly int SecondsAtMidnight = 86400;

        public static bool IsInTimeRange(DateTime time, DaysOfTheWeek dow, int startTimeS, int durationS)
        {
            // An empty mask never matches.
            if (dow == DaysOfTheWeek.None)
            {
                return false;
            }

            if (IsDayOfWeekChecked(dow, time.DayOfWeek))
            {
                var startTime = time.Date.AddSeconds(startTimeS);
                var endTime = startTime.AddSeconds(durationS);

                if (time >= startTime)
                {
                    // Both bounds are inclusive; a full-day duration accepts any time from the
                    // start onward.
                    if (durationS == SecondsAtMidnight)
                    {
                        return true;
                    }
                    else if (time <= endTime)
                    {
                        return true;
                    }
                }
            }

            // Covers a window opened the day before that runs past midnight: with Tuesday
            // selected, a start of 79200 s (22:00) and a length of 14400 s, Wednesday 01:00 is
            // before that window's end at Wednesday 02:00, so it matches.
            var previousStartTime = time.Date.AddDays(-1).AddSeconds(startTimeS);
            if (IsDayOfWeekChecked(dow, previousStartTime.DayOfWeek) && time <= previousStartTime.AddSeconds(durationS))
            {
                return true;
            }

            return false;
        }

        private static bool IsDayOfWeekChecked(DaysOfTheWeek dow, DayOfWeek day)
        {
            // EnumHasFlag(dow, All) holds only when dow contains all seven day bits, and then
            // every day is accepted.
            if (EnumHelper.EnumHasFlag(dow, DaysOfTheWeek.All))
            {
                return true;
            }

            if (day == DayOfWeek.Monday && EnumHelper.EnumHasFlag(dow, DaysOfTheWeek.Monday))
            {
                return true;
            }
            else if (day == DayOfWeek.Tuesday && EnumHelper.EnumHasFlag(dow, DaysOfTheWeek.Tuesday))
            {
                return true;
            }
            else if (day == DayOfWeek.Wednesday && EnumHelper.EnumHasFlag(dow, DaysOfTheWeek.Wednesday))
            {
                return true;
            }
            else if (day == DayOfWeek.Thursday && EnumHelper.EnumHasFlag(dow, DaysOfTheWeek.Thursday))
            {
                return true;
            }
            else if (day == DayOfWeek.Friday && EnumHelper.EnumHasFlag(dow, DaysOfTheWeek.Friday))
            {
                return true;
            }
            else if (day == DayOfWeek.Saturday && EnumHelper.EnumHasFlag(dow, DaysOfTheWeek.Saturday))
            {
                return true;
            }
            else if (day == DayOfWeek.Sunday && EnumHelper.EnumHasFlag(dow, DaysOfTheWeek.Sunday))
            {
                return true;
            }

            return false;
        }
    }
}
