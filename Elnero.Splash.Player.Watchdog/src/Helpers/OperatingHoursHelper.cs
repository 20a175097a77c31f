/*
 * Parses an operating-hours string into windows and tells whether the current local time falls
 * inside any of them. IsOperational checks each window with DateTimeHelper.IsInTimeRange.
 */
using Elnero.Splash.Player.Watchdog.Classes;
using Elnero.Splash.Player.Watchdog.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elnero.Splash.Player.Watchdog.Helpers
{
    public class OperatingHoursHelper
    {
        public static IList<OperatingTime> ParseOperationgTimes(string operatingHoursString)
        {
            var operatingTimes = new List<OperatingTime>();
            // Expects the form [(start,duration,days),(...)]: trimming the brackets and splitting
            // on "),", turns "[(0,86400,127),(3600,60,)]" into "(0,86400,127" and "(3600,60,)".
            var operatingTimeStrings = operatingHoursString.Trim(new char[] { '[', ']' })
                .Split(new string[] { "),"},
                StringSplitOptions.RemoveEmptyEntries);
            foreach (var operatingTimeString in operatingTimeStrings)
            {
                // Each piece is split on commas with its parentheses removed, so "(3600,60,)"
                // gives "3600", "60" and an empty third field, which becomes a null day mask.
                var parameters = operatingTimeString.Split(new char[] { ',' })
                    .Select(s => s.Replace("(", "").Replace(")", "")).ToArray();
                if (parameters.Any())
                {
                    operatingTimes.Add(new OperatingTime
                    {
                        StartTimeS = int.Parse(parameters[0]),
                        DurationS = int.Parse(parameters[1]),
                        DaysOfWeek = string.IsNullOrWhiteSpace(parameters[2]) ? (int?)null : int.Parse(parameters[2])
                    });
                }
            }
            return operatingTimes;
        }

        public static bool IsOperational(IList<OperatingTime> operatingTimes)
        {
            // No windows means no restriction, so the player counts as operational at all times.
            if (operatingTimes.Any() == false)
            {
                return true;
            }

            var timeNow = DateTime.Now;
            foreach (var operatingTime in operatingTimes)
            {
                // A null day mask becomes None, which IsInTimeRange never matches, so such a
                // window never makes the player operational; the check uses local time.
                if (DateTimeHelper.IsInTimeRange(timeNow, (DaysOfTheWeek)(operatingTime.DaysOfWeek ?? 0),
                    operatingTime.StartTimeS, operatingTime.DurationS))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
