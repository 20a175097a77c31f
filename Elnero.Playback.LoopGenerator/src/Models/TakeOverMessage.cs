using System;
using System.Collections.Generic;
using System.Linq;

namespace Elnero.Playback.LoopGenerator.Models
{
    public class TakeOverMessage
    {
        public Guid TakeOverID { get; set; }
        public bool IsOverrideLoop { get; set; } // if this is true then generation of the current loop should be aborted as the loop will be discarded anyways -> safe some processing time
        public DateTime StartUTC { get; set; }
        public DateTime EndUTC { get; set; }
        public int SpotLength { get; set; }
        public Guid BundleID
        {
            get
            {
                return Designs?.FirstOrDefault()?.BundleID ?? Guid.Empty;
            }
        }
        public IEnumerable<Design> Designs { get; set; }
    }
}
