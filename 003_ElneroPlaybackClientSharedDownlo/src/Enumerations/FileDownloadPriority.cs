namespace Elnero.Playback.Client.Shared.Download.Enumerations
{
    public enum FileDownloadPriority
    {
        Lowest,
        BelowNormal,
        Normal,
        AboveNormal,
        Highest
    }
}
