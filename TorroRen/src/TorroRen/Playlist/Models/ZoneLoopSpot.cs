/*
 * Holds one spot of a zone loop: its booking and bundle IDs, length, time span, order, saturation,
 * channel placement, programmatic bumping flag and separation categories, plus the designs of its
 * bundle.
 */
using System;
using System.Collections.Generic;
using TorroRen.Playlist.Interfaces;

namespace TorroRen.Playlist.Models
{
    class ZoneLoopSpot : IZoneLoopSpot
    {
        #region Properties
        public Guid ZoneLoopSpotID { get; set; }
        public Guid ZoneLoopID { get; set; }
        public Guid? BookingID { get; set; }
        public Guid BundleID { get; set; }
        public int LengthS { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public int Order { get; set; }
        public float Saturation { get; set; }
        public Guid? FollowedByBookingID { get; set; }
        public int ChannelOrder { get; set; }
        public int ChannelDuration { get; set; }
        public bool IsBumpableByProgrammatic { get; set; }
        public IList<Guid> SeparationCategoryIDs { get; set; }
        #endregion Properties

        /// <summary> All the Designs in the Spot </summary>
        public IEnumerable<IDesign> Bundle { get; }

        #region Methods
        /// <summary>
        /// Leaves Bundle null, and because Bundle has no setter it cannot be filled in later.
        /// </summary>
        public ZoneLoopSpot()
        {
        }

        /// <summary>
        /// Keeps the given sequence without the copy Spot makes, so Bundle reflects the source
        /// collection rather than a snapshot.
        /// </summary>
        public ZoneLoopSpot(IEnumerable<IDesign> designs)
        {
            Bundle = designs;
        }
        #endregion Methods
    }
}
