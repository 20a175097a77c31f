/*
 * Limiter polled by processors; TryProcess reports whether the requested amount may proceed.
 */
namespace Elnero.Playback.Client.Shared.Download.Interfaces
{
    public interface IRateLimiter
    {
        bool TryProcess(int amount);
        bool Unlimited { get; }
    }
}
