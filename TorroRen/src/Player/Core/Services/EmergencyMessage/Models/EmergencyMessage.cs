using System;
using System.Collections.Generic;
using TorroRen.Playlist.Interfaces;

namespace Player.Core.Services.EmergencyMessage.Models
{
    /// <summary>
    /// An emergency message of one zone: it overrides the zone's loop or is appended to it within
    /// its UTC windows, playing the designs of its bundle.
    /// </summary>
    public class EmergencyMessage
    {
        public Guid EmergencyMessageID { get; set; }

        public Guid ZoneID { get; set; }

        public Guid BundleID { get; set; }

        public bool OverrideLoop { get; set; }

        public DateTime OverrideLoopStartUTC { get; set; }

        public DateTime OverrideLoopEndUTC { get; set; }

        public bool AppendLoop { get; set; }

        public DateTime AppendLoopStartUTC { get; set; }

        public DateTime AppendLoopEndUTC { get; set; }

        public int SpotLength { get; set; }

        public float Saturation { get; set; }

        public List<IDesign> Designs { get; set; }
    }
}
