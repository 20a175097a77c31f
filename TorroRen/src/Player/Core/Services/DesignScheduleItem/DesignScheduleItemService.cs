/*
 * Decides whether a design may be shown now from its weekly schedule items. Each item is treated
 * as a time window inside a week that starts Sunday at midnight. The design is viewable if the
 * current time falls in any item's window, or in that window shifted back one week.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Elnero.Playback.Client.Shared.Logging;
using TorroRen.Playlist.Interfaces;
using TorroRen.ServiceStack;
using Player.Core.Services.DynamicContent.Interfaces;

namespace Player.Core.Services.DesignScheduleItem
{
    public class DesignScheduleItemService : IRegisterOnDemandService, IDesignScheduleEvaluator
    {
        #region Fields and Settings

        private static readonly ILogger _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public string ServiceName
        {
            get { return "Elnero.Splash.Player.DesignScheduleItem.DesignScheduleItemService"; }
        }

        #endregion

        #region Evaluation

        /// <summary>
        /// Gets if the design should be viewable
        /// based on the design schedule item.
        /// </summary>
        /// <param name="designScheduleItems">The list of design schedule items
        /// for a specific design, design schedule.</param>
        /// <returns>
        /// true if the design is viewable.
        /// </returns>
        public bool EvaluateDesignSchedule(List<IDesignScheduleItem> designScheduleItems)
        {
            // Having no schedule items means the design is always viewable.
            if (designScheduleItems == null ||
                !designScheduleItems.Any())
            {
                return true;
            }

            foreach (var designScheduleItem in designScheduleItems)
            {
                // DayOfWeek counts Sunday as 0, so subtracting it from today gives this week's
                // Sunday at midnight; the item's day and seconds are then added to it.
                var designStartTime =
                    DateTime.Today.AddDays(-(int)DateTime.Today.DayOfWeek)
                        .AddDays(designScheduleItem.DayOfTheWeek)
                        .AddSeconds(designScheduleItem.StartTimeInSeconds);

                var designEndTime =
                    designStartTime.AddMinutes(designScheduleItem.DurationInMinutes);
                    
                // The window moved back seven days catches one that began last week and runs past
                // Sunday midnight. Example: on Sunday at 00:30, an item with day 6, 79200 seconds
                // and 180 minutes matches last Saturday 22:00 to Sunday 01:00.
                if (((DateTime.Now >= designStartTime) && (DateTime.Now < designEndTime))
                    || ((DateTime.Now >= designStartTime.AddDays(-7)) && (DateTime.Now < designEndTime.AddDays(-7))))
                {
                    return true;
                }
            }

            return false;
        }
        #endregion
    }
}
