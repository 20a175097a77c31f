namespace Elnero.Playback.Client.Shared.Tasks.Interfaces
{
    using System;
    using System.Collections.Generic;

    public interface ITask
    {
        /// <summary>
        /// Unique task ID
        /// </summary>
        object ID { get; }

        /// <summary>
        /// Display name
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// Task description
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Task execution
        /// </summary>
        Func<ITask, Dictionary<string, string>, string> Execute { get; set; }

        /// <summary>
        /// Whether to mark the instance done before Execute is run
        /// </summary>
        bool MarkDoneBeforeExecuting { get; }
    }
}
