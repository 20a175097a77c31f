namespace Elnero.Playback.Client.Shared.Download.Enumerations
{
    public enum FileType
    {
        Media,
        ForwardAndStore,
        Update,
        Programmatic,
        Other = 99
    }
}
