/*
 * Equatable description of one zone: its Guid and bounds, synchronisation and transition settings,
 * full-screen and alternate geometry, hidden and full-screen flags, and free-form string
 * attributes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Elnero.Playback.Client.Shared.Enumerations;

namespace TorroRen.Layout {
  public interface IZone: IEquatable<IZone> {
    Guid ZoneID { get; }
    Rectangle Bounds { get; }

    bool EnableSynchronization { get; }
    string SynchronizationGroupName { get; }
    bool EnableClockSynchronization { get; }


    bool EnableTransitions { get; }
    int TransitionDurationMs { get; }
    int FrameSynchPortRangeStart { get; }
    /// <summary>
    /// Transition modes arrive as one string, not as a typed list.
    /// </summary>
    string TransitionModeIDsStringified { get; }
    Guid TransitionEasingModeID { get; }

    Size FullScreenBounds { get; }

    /// <summary>
    /// Nullable, so a zone may have no alternate bounds at all.
    /// </summary>
    Rectangle? AlternateBounds { get; }

    bool IsHiddenZone { get; }

    bool CanPlayFullscreenContent { get; }

    /// <summary>
    /// The only member with a setter, so master/slave state is the one thing callers can change on
    /// a zone.
    /// </summary>
    MasterSlaveState MasterSlaveState { get; set; }

    Dictionary<string, string> Attributes { get; }
  }
}
