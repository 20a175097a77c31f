using System;
using Agatha.Common;
using System.Collections.Generic;
using System.Drawing;
using Elnero.Playback.Client.Shared.Enumerations;

namespace TorroRen.Layout
{
    public class Zone : IZone, System.IEquatable<IZone>
    {
        /// <summary>
        /// The identifier given to the zone.
        /// </summary>
        public Guid ZoneID { get; protected set; }

        /// <summary>
        /// Gets the bounds for the zone
        /// </summary>
        public Rectangle Bounds { get; protected set; }

        /// <summary>
        /// Gets whether or not synchronization is enabled on this zone.
        /// </summary>
        public bool EnableSynchronization { get; protected set; }

        /// <summary>
        /// Gets the custom name of the Synchronization Group.
        /// </summary>
        public string SynchronizationGroupName { get; protected set; }

        /// <summary>
        /// Gets the first port number in a range of at least 3 for this zone.
        /// </summary>
        public int FrameSynchPortRangeStart { get; protected set; }

        /// <summary>
        /// Gets whether or not Clock synchronization is enabled on this zone.
        /// </summary>
        public bool EnableClockSynchronization { get; protected set; }

        /// <summary>
        /// Gets whether or not transitions are enabled on this zone
        /// </summary>
        public bool EnableTransitions { get; protected set; }

        /// <summary>
        /// Gets the duration of the zone transitions.
        /// </summary>
        public int TransitionDurationMs { get; protected set; }

        /// <summary>
        /// Gets the list of transitions modes -- stored as a comma delimited list.
        /// </summary>
        public string TransitionModeIDsStringified { get; protected set; }

        /// <summary>
        /// Gets the identifier for the easing mode used on transitions.
        /// </summary>
        public Guid TransitionEasingModeID { get; protected set; }

        /// <summary>
        /// Gets the bounds of the zone when the player is in full-screen mode
        /// </summary>
        public Size FullScreenBounds { get; protected set; }

        /// <summary>
        /// Gets any alternate bounds that may be set for this zone.
        /// </summary>
        public Rectangle? AlternateBounds { get; protected set; }

        /// <summary>
        /// Gets whether or not this is a hidden zone.
        /// </summary>
        public bool IsHiddenZone
        {
            get { return Bounds.Height <= 0 && Bounds.Width <= 0 && AlternateBounds.HasValue ? true : false; }
        }

        /// <summary>
        /// Gets whether or not fullscreen content is allowed to be displayed in this zone.
        /// </summary>
        public bool CanPlayFullscreenContent { get; protected set; }

        /// <summary>
        /// Gets the attributes for this zone.
        /// </summary>
        public Dictionary<string, string> Attributes { get; }

        public MasterSlaveState MasterSlaveState { get; set; }

        internal Zone(Guid zoneId, int x, int y, int width, int height, bool enableSynchronization, string synchronizationGroupName,
            int frameSynchPortRangeStart, bool enableTransitions, int transitionDurationMs, string transitionModeIDsStringified, Guid transitionEasingModeID,
            int fullScreenWidth, int fullScreenHeight, int? alternateX, int? alternateY, int? alternateWidth, int? alternateHeight, bool enableClockSynchronization,
            bool canPlayFullscreenContent, Dictionary<string, string> attributes)
            : this(zoneId, new System.Drawing.Rectangle(x, y, width, height), enableSynchronization, synchronizationGroupName, frameSynchPortRangeStart,
                   enableTransitions, transitionDurationMs, transitionModeIDsStringified, transitionEasingModeID, new Size(fullScreenWidth, fullScreenHeight),
                   alternateX, alternateY, alternateWidth, alternateHeight, enableClockSynchronization, canPlayFullscreenContent, attributes) { }

        internal Zone(Guid zoneId, System.Drawing.Rectangle bounds, bool enableSynchronization, string synchronizationGroupName,
                      int frameSynchPortRangeStart, bool enableTransitions, int transitionDurationMs, string transitionModeIDsStringified, Guid transitionEasingModeID,
                      Size fullScreenBounds, int? alternateX, int? alternateY, int? alternateWidth, int? alternateHeight, bool enableClockSynchronization,
                      bool canPlayFullscreenContent, Dictionary<string, string> attributes)
        {
            ZoneID = zoneId;
            Bounds = new Rectangle(bounds.X, bounds.Y, bounds.Width, bounds.Height);
            EnableSynchronization = enableSynchronization;
            SynchronizationGroupName = synchronizationGroupName;
            EnableTransitions = enableTransitions;
            TransitionDurationMs = transitionDurationMs;
            FrameSynchPortRangeStart = frameSynchPortRangeStart;
            TransitionModeIDsStringified = transitionModeIDsStringified;
            TransitionEasingModeID = transitionEasingModeID;
            FullScreenBounds = fullScreenBounds;
            EnableClockSynchronization = enableClockSynchronization;
            CanPlayFullscreenContent = canPlayFullscreenContent;
            Attributes = attributes;
            MasterSlaveState = MasterSlaveState.None;

            if (alternateX.HasValue && alternateY.HasValue && alternateWidth.HasValue && alternateHeight.HasValue)
                AlternateBounds = new Rectangle(alternateX.Value, alternateY.Value, alternateWidth.Value, alternateHeight.Value);
        }

        public bool Equals(IZone zone)
        {
            if (zone == null)
                return false;

            // Do not mistake equality w/ being the same object.
            if (ReferenceEquals(zone, this))
                return true;

            // If the types are different, they cannot be the same.
            if (zone.GetType() != GetType())
                return false;

            // If all fields are equal, yes, we have the same object.
            return ZoneID == zone.ZoneID && Bounds == zone.Bounds;
        }

        public override bool Equals(object obj)
        {
            var zone = obj as IZone;

            return zone != null && Equals(zone);
        }

        public override int GetHashCode()
        {
            return ZoneID.GetHashCode() ^ Bounds.GetHashCode();
        }
    }
}
