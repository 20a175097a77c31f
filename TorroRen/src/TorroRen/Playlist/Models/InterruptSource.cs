namespace TorroRen.Playlist.Models
{
    /// <summary>
    /// Takeover and Emergency Compressions logic and try to allow at least
    /// to have a common  structure  (a new library project to share on all apps? so that Components can be reused on PlayerIO?)
    /// For mutuallity the two approaches (Compressio on UI or on side logic with effcts on UI) is mainly to eventually
    /// just remove and merge the logic - This will be much later once we find a good approach that works for everyone
    /// In meantime few things from Player to UI can be made uniform (for example color of the Border) 
    /// </summary>
    public enum InterruptSource
    {
        Emergency,
        TakeOver,
        Interrupt,
        Dynamic,
        Sequential
    }
}
