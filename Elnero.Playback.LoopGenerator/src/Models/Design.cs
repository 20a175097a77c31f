/*
 * Holds one playable design with its bundle, validity window, flags, content categories,
 * conditions and weekly schedule. ValidateScheduleItemsAllowPlay decides whether the current local
 * time falls inside any weekly schedule window.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elnero.Playback.LoopGenerator.Models
{
    public class Design
    {        
        public Guid DesignID { get; set; }
        public Guid BundleID { get; set; }
        public int DurationMs { get; set; }
        public DateTime? ValidFromUtc { get; set; }
        public DateTime? ValidUntilUtc { get; set; }
        public bool IsAvailable { get; set; }
        public bool DoNotPlay { get; set; }
        public bool IsPriority { get; set; }
        public Guid ContentTypeID { get; set; }
        public object OriginalDesign { get; set; }
        public List<Guid> DesignContentCategories { get; set; }
        public List<DesignScheduleItem> DesignScheduleItems { get; set; }        
        public List<DesignCondition> DesignConditions { get; set; }

       

        /// <summary>
        /// The list is copied, so later changes to the caller's list do not change this design's
        /// categories.
        /// </summary>
        public void UpdateContentCategories(IList<Guid> contentCategories)
        {
            // Need to be a copy
            DesignContentCategories = contentCategories.ToList();
        }

        public bool ValidateScheduleItemsAllowPlay()
        {
            // DayOfWeek counts from Sunday = 0, so this is midnight of the current week's Sunday.
            var startOfWeek = DateTime.Today.AddDays(-(int)DateTime.Today.DayOfWeek);

            var designScheduleItems = DesignScheduleItems;

            // A design with no schedule items may always play.
            if (designScheduleItems == null || !designScheduleItems.Any())
            {
                return true;
            }

            foreach (var designScheduleItem in designScheduleItems)
            {
                // Example: DayOfTheWeek 1, StartTimeInSeconds 28800 and DurationInMinutes 90 give
                // Monday 08:00 to 09:30 of this week.
                var day = startOfWeek.AddDays(designScheduleItem.DayOfTheWeek);
                var startDateTime = day.AddSeconds(designScheduleItem.StartTimeInSeconds);
                var endDateTime = startDateTime.AddMinutes(designScheduleItem.DurationInMinutes);

                // The second test catches windows that run past Saturday midnight. A Saturday
                // 23:00 window of 120 minutes ends at Sunday 01:00. At Sunday 00:30, this week's
                // copy lies ahead, but now plus 7 days falls inside it.
                if ((DateTime.Now >= startDateTime && DateTime.Now < endDateTime) ||
                    (DateTime.Now.AddDays(7) >= startDateTime && DateTime.Now.AddDays(7) < endDateTime))
                {
                    return true;
                }
            }

            return false;
        }

        public bool HasDesignConditions()
        {
            return DesignConditions != null && DesignConditions.Any();
        }
    }
}
