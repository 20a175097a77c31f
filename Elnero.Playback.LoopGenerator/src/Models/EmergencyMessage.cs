/*
 * Settable emergency-message record: override and append windows in UTC, each with its own flag,
 * plus spot settings and designs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elnero.Playback.LoopGenerator.Models
{
    public class EmergencyMessage
    {
        public Guid EmergencyId { get; set; }
        public bool IsOverridingLoop { get; set; }
        public DateTime OverrideLoopStartDateTimeUTC { get; set; }
        public DateTime OverrideLoopEndDateTimeUTC { get; set; }
        public bool IsAppendingLoop { get; set; }
        public DateTime AppendLoopStartDateTimeUTC { get; set; }
        public DateTime AppendLoopEndDateTimeUTC { get; set; }
        public int SpotLength { get; set; }
        public float Saturation { get; set; }
        public IEnumerable<Design> Designs { get; set; }
        /// <summary>
        /// Guid.Empty when Designs is null or empty, else the first design's BundleID; Designs may
        /// be enumerated twice.
        /// </summary>
        public Guid BundleID => Designs?.FirstOrDefault() == null ? Guid.Empty : Designs.First().BundleID;
    }
}
