namespace Elnero.Playback.Client.Shared.Download.Enumerations
{
    public enum FileType
    {
        Media,
        ForwardAndStore,
        Update,
        Programmatic,
        Other = 99,

        // Names the player's managers and updaters use for the kinds above.
        Design = Media,
        Additional = ForwardAndStore,
        Zip = Update,
        Mpv = Update
    }
}
