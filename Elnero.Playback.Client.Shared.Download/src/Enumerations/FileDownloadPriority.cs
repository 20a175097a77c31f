namespace Elnero.Playback.Client.Shared.Download.Enumerations
{
    public enum FileDownloadPriority
    {
        Lowest,
        BelowNormal,
        Normal,
        AboveNormal,
        Highest,

        // Names the player uses. Critical (updates) is Highest, which RemoveFromDownloadQueue never purges.
        Media = Normal,
        ProgrammaticLoop = Normal,
        Critical = Highest
    }
}
