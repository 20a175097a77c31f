namespace Elnero.Playback.Client.Shared.Communication
{
    /// <summary>
    /// How a file source is reached. Stored in the database as its name and parsed back ignoring case.
    /// </summary>
    public enum Protocol
    {
        Ftp,
        Ftps,
        FtpWithPort21,
        Tftp,
        EmbeddedResource
    }
}
