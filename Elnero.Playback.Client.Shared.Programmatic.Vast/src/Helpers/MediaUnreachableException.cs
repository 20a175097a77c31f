using System;

namespace Elnero.Playback.Client.Shared.Programmatic.Vast.Helpers
{
    /// <summary>
    ///     The ad server (or a wrapper's redirect) could not be reached.
    /// </summary>
    public class MediaUnreachableException : Exception
    {
        public MediaUnreachableException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
