using System;

namespace Elnero.Playback.Client.Shared.Programmatic.Vast.Helpers
{
    /// <summary>
    ///     A VAST document that can't be read or lacks what an ad needs.
    /// </summary>
    public class MalformedVastException : Exception
    {
        public MalformedVastException(string message)
            : base(message)
        {
        }

        public MalformedVastException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
