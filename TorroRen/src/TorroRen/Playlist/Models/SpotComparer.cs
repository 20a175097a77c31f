/*
 * Treats two spots as equal when their booking, bundle sequence and saturation match, so it can
 * serve as the comparer for hash sets, dictionaries and LINQ set operations.
 */
using System.Collections.Generic;
using System.Linq;
using TorroRen.Playlist.Interfaces;

namespace TorroRen.Playlist.Models
{
    public class SpotComparer : IEqualityComparer<ISpot>
    {
        public bool Equals(ISpot x, ISpot y)
        {
            if (x == null && y == null)
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            // Bundles must match in order, and saturation is compared as exact float equality.
            return x.BookingID == y.BookingID &&
                   x.Bundle.SequenceEqual(y.Bundle) && 
                   x.Saturation == y.Saturation;
        }

        public int GetHashCode(ISpot obj)
        {
            var designHash = 0;
            foreach (var design in obj.Bundle)
            {
                // XOR makes the hash ignore design order, and a design listed twice cancels itself
                // out, which only adds collisions.
                designHash = designHash ^ design.DesignID.GetHashCode() ^ design.BundleID.GetHashCode() ^ design.BundleOrder.GetHashCode();
            }
            return obj.BookingID.GetHashCode() ^ designHash ^ obj.Saturation.GetHashCode();
        }
    }
}
