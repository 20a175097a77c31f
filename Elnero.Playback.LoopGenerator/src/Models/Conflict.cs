/*
 * Mutable internal record that pairs an insertion index with a distance and a ConflictDirection.
 */
using Elnero.Playback.LoopGenerator.Enumerations;

namespace Elnero.Playback.LoopGenerator.Models
{
    internal class Conflict
    {
        public int InsertionIndex { get; set; }
        public int Distance { get; set; }
        public ConflictDirection Direction { get; set; }
    }
}
