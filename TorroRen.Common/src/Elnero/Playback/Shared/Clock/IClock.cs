/*
 * Exposes the local date, the local time and UTC time behind a replaceable interface.
 */
using System;

namespace Elnero.Playback.Shared.Clock
{
    public interface IClock
    {
        DateTime Today { get; }

        DateTime Now { get; }

        DateTime UtcNow { get; }
    }
}
