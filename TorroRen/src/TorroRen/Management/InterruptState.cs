namespace TorroRen.Management {
  public enum InterruptState {
    Regular = 0,
    Override = 1,
    Blank = 2,
    // Do not modify.  Kiosk hardware overrides some of these
    // states.  Most importantly, if the diagnostics
    // override state is set it will cause it to be unset
    // in the monitor program.
    Diagnostics = 112,

    NormalLayout = 200,
    AlternateLayout = 201,

    // The names the GUI uses: None stops an interrupt, Video plays one, Interactive stands by
    // on a blank spot, Custom plays the diagnostics spot.
    None = Regular,
    Video = Override,
    Interactive = Blank,
    Custom = Diagnostics,
    AudienceFound = 3
  }
}
