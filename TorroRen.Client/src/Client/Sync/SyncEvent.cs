namespace TorroRen.Client.Sync
{
    /// <summary>
    /// Kind of a player-sync UDP broadcast; it travels as its number.
    /// </summary>
    public enum SyncEvent
    {
        Play,
        Queue,
        ProgrammaticQueue,
        GeneratePlaylist,
        MasterHeartbeat,
        SlaveHeartbeat,
        Interrupt
    }
}
