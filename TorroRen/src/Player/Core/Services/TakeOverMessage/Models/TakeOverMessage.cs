/*
 * Represents a scheduled take-over for one zone and builds one from a TakeOverEventMessage. The
 * factory copies the ID, zone, bundle, UTC window, spot length and Designs, and always marks the
 * result as an override loop.
 */
using System;
using System.Collections.Generic;
using TorroRen.Playlist.Interfaces;

namespace Player.Core.Services.TakeOverMessage.Models
{
    public class TakeOverMessage
    {
        public static TakeOverMessage FromTakeOverEventMessage(TakeOverEventMessage @event)
        {
            // Designs is the same list instance as the event's, not a copy, so changes to one show
            // in the other. @event must not be null.
            return new TakeOverMessage
            {
                TakeOverMessageID = @event.TakeOverEventMessageID,
                ZoneID = @event.ZoneID,
                BundleID = @event.BundleID,
                IsOverrideLoop = true,
                StartUTC = @event.StartUTC,
                EndUTC = @event.EndUTC,
                SpotLength = @event.SpotLength,
                Designs = @event.Designs
            };
        }

        public Guid TakeOverMessageID { get; set; }

        public Guid ZoneID { get; set; }

        public bool IsOverrideLoop { get; set; }

        public DateTime StartUTC { get; set; }

        public DateTime EndUTC { get; set; }

        public Guid BundleID { get; set; }
        public int SpotLength { get; set; }

        public List<IDesign> Designs { get; set; }
    }
}
