/*
 * Holds one take-over event for a zone: its UTC window, bundle, spot length, trigger code,
 * duration and designs. TakeOverMessage.FromTakeOverEventMessage copies it, leaving out
 * TriggerCode and Duration.
 */
using System;
using System.Collections.Generic;
using TorroRen.Playlist.Interfaces;

namespace Player.Core.Services.TakeOverMessage.Models
{
    public class TakeOverEventMessage
    {
        public Guid TakeOverEventMessageID { get; set; }

        public Guid ZoneID { get; set; }

        public DateTime StartUTC { get; set; }

        public DateTime EndUTC { get; set; }

        public Guid BundleID { get; set; }

        public int SpotLength { get; set; }

        public string TriggerCode { get; set; }
        
        public int Duration { get; set; }

        public List<IDesign> Designs { get; set; }
    }
}
