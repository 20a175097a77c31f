/*
 * Groups the zone, display time and maximum spot duration for one playback.
 */
using System;

namespace Elnero.Playback.Client.Shared.Programmatic.Models
{
    public class PlaybackContext
    {
        public ZoneContext Zone { get; set; }
        public DateTime DisplayDateTime { get; set; }
        public int SpotMaxDuration { get; set; }
    }
}
