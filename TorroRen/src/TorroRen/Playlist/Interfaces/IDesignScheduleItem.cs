/*
 * One schedule entry for a design: day of week, start time in seconds and duration in minutes.
 */
using System;

namespace TorroRen.Playlist.Interfaces
{
    public interface IDesignScheduleItem
    {
        Guid DesignScheduleItemID { get; set; }
        Guid DesignID { get; set; }
        int StartTimeInSeconds { get; set; }
        int DurationInMinutes { get; set; }
        int DayOfTheWeek { get; set; }
    }
}
