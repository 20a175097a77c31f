/*
 * Internal two-valued direction, Left or Right, used for conflict checks.
 */
namespace Elnero.Playback.LoopGenerator.Enumerations
{
    internal enum ConflictDirection
    {
        Left,
        Right
    }
}
