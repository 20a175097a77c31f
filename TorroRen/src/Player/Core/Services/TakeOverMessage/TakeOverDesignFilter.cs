/*
 * Picks the designs that a take-over message applies to, and tests a design against a given
 * moment. FilterRelatedDesigns keeps the designs from the message's bundle whose validity window
 * overlaps the message's StartUTC to EndUTC span. It converts them to IDesign and replaces the
 * message's Designs list with them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorroRen.Common;
using TorroRen.Playlist.Interfaces;
using TorroRen.Playlist.Models;
using Player.Core.Services.TakeOverMessage.Models;

namespace Player.Core.Services.TakeOverMessage
{
    public class TakeOverDesignFilter
    {
        public static void FilterRelatedDesigns(List<TorroRen.Common.Design> allDesignsDTO, TakeOverMessage.Models.TakeOverMessage overridingTO)// can be called multiple times, do not alter allDesignsDTO
        {
            // A missing bound counts as overlapping, and both bounds are strict. For example, a
            // design whose ValidUntilUtc equals StartUTC is dropped.
            var designs = allDesignsDTO
                .Where(x => x.BundleID == overridingTO.BundleID
                     && (
                         !x.ValidUntilUtc.HasValue ||
                         x.ValidUntilUtc.Value > overridingTO.StartUTC
                     )
                     && (
                         !x.ValidFromUtc.HasValue ||
                         x.ValidFromUtc.Value < overridingTO.EndUTC
                     )
                )
                .Select(x => (IDesign)TorroRen.Playlist.Models.Converter.Design(x))
                .ToList();

            overridingTO.Designs = designs;
        }

        public static bool IsDesignValidAtThisTime(IDesign design, DateTime time)
        {
            // ValidFromUtc is inclusive and ValidUntilUtc is exclusive. With ValidUntilUtc at
            // 12:00, a time of 12:00 returns false.
            if (design.ValidFromUtc > time || design.ValidUntilUtc <= time)
                return false;

            return true;
        }
    }
}
