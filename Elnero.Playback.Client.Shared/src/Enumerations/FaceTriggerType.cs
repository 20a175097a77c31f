namespace Elnero.Playback.Client.Shared.Enumerations {
    /// <summary>
    /// The layout raises AlternateLayout and FarmTrigger_Face_Render_FullScreen; the face tests the
    /// same values as EmergencyMode and FullScreenZone.
    /// </summary>
    public enum FaceTriggerType {
        AlternateLayout,
        FarmTrigger_Face_Render_FullScreen,
        EmergencyMode = AlternateLayout,
        FullScreenZone = FarmTrigger_Face_Render_FullScreen
    }
}
