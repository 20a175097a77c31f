namespace Elnero.Playback.Client.Shared.Tasks.Tasks
{
    using System;
    using System.Collections.Generic;
    using Elnero.Playback.Client.Shared.Tasks.Interfaces;
    using TorroRen.Tasks;

    public class RestartClientTask : ITask
    {
        /// <summary>
        /// Gets the unique task identifier
        /// </summary>
        public object ID => CommonTasks.RestartClient;

        /// <summary>
        /// Gets the display name
        /// </summary>
        public string DisplayName => "Restart Client";

        /// <summary>
        /// Gets the description
        /// </summary>
        public string Description => "Restart Client";

        /// <summary>
        /// Gets or sets the task execution
        /// </summary>
        public Func<ITask, Dictionary<string, string>, string> Execute { get; set; }

        /// <summary>
        /// Gets whether to mark the instance done before Execute is run
        /// </summary>
        public bool MarkDoneBeforeExecuting => true;
    }
}
