namespace Elnero.Playback.Client.Shared.Tasks
{
    using System;
    using Elnero.Playback.Client.Shared.Logging;
    using Reflection = Elnero.Playback.Shared.Reflection;

    /// <summary>
    /// Task Exception
    /// </summary>
    public class TaskException : Exception
    {
        /// <summary>
        /// Task Exception
        /// </summary>
        /// <param name="message">Exception message</param>
        public TaskException(string message) : base(message)
        {
        }
    }
}
