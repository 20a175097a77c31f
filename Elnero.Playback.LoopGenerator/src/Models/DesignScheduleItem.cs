/*
 * Settable record that places a design, by DesignID, in a weekly slot.
 */
using System;

namespace Elnero.Playback.LoopGenerator.Models
{
    public class DesignScheduleItem
    {
        public Guid DesignScheduleItemID { get; set; }

        public Guid DesignID { get; set; }

        public int StartTimeInSeconds { get; set; }

        /// <summary>
        /// Minutes, unlike the start's seconds; convert before adding them.
        /// </summary>
        public int DurationInMinutes { get; set; }

        public int DayOfTheWeek { get; set; }
    }
}
