using System;
using Elnero.Playback.Client.Shared.Enumerations;

namespace TorroRen.Layout.Events
{
    public class FaceTriggerEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the type of face trigger (render a particular face/render a particular face if within zone)
        /// </summary>
        public FaceTriggerType Type { get; set; }

        /// <summary>
        /// Gets the identifier for the face that should be played.
        /// </summary>
        public Guid FaceID { get; set; }

        public bool IsActive { get; set; }

        public int EnableTransitionForAlternateDimensions { get; set; }

        public int TransitionDuration { get; set; }
    }

    public class ZoneFullScreenFaceTriggerEventArgs : FaceTriggerEventArgs
    {
        /// <summary>
        /// Gets the identifier for the zone that should enter/exit full-screen mode
        /// </summary>
        public Guid ZoneID { get; }

        /// <summary>
        /// Gets the full screen bounds of the zone
        /// </summary>
        public System.Drawing.Rectangle FullScreenBounds { get; }



        public ZoneFullScreenFaceTriggerEventArgs(Guid zoneID, Guid faceID, System.Drawing.Rectangle fullScreenBounds, bool isActive)
        {
            ZoneID = zoneID;
            FaceID = faceID;
            FullScreenBounds = fullScreenBounds;
            IsActive = isActive;
            Type = FaceTriggerType.FarmTrigger_Face_Render_FullScreen;
        }
    }
}
