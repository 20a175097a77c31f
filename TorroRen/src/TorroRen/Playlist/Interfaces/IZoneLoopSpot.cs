/*
 * Stored form of one spot in a zone loop: booking and bundle IDs, length, time span, order,
 * saturation and separation categories. Only End and IsBumpableByProgrammatic can be set.
 */
using System;
using System.Collections.Generic;

namespace TorroRen.Playlist.Interfaces
{
    public interface IZoneLoopSpot
    {
        Guid ZoneLoopSpotID { get; }
        Guid ZoneLoopID { get; }
        Guid? BookingID { get; }
        Guid BundleID { get; }
        int LengthS { get; }
        DateTime Start { get; }
        DateTime End { get; set; }
        int Order { get; }
        float Saturation { get; }
        Guid? FollowedByBookingID { get; }
        IEnumerable<IDesign> Bundle { get; }
        int ChannelOrder { get; }
        bool IsBumpableByProgrammatic { get; set; }
        IList<Guid> SeparationCategoryIDs { get; }
    }
}
