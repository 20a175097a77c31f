/*
 * Describes one weekly window for a design; the start is in seconds while the duration is in
 * minutes.
 */
using System;
using TorroRen.Playlist.Interfaces;

namespace TorroRen.Playlist.Models
{
    public class DesignScheduleItem : IDesignScheduleItem
    {
        public Guid DesignScheduleItemID { get; set; }
        public Guid DesignID { get; set; }
        public int StartTimeInSeconds { get; set; }
        public int DurationInMinutes { get; set; }
        /// <summary>
        /// A plain int; nothing here limits its range.
        /// </summary>
        public int DayOfTheWeek { get; set; }
    }
}
