using System;

namespace Elnero.Playback.Client.Shared.Communication.Ftp
{
    /// <summary>
    /// The FTP server's listing could not be parsed.
    /// </summary>
    public class FtpParsingException : Exception
    {
        public FtpParsingException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
