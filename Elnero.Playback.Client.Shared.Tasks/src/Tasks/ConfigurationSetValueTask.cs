namespace Elnero.Playback.Client.Shared.Tasks.Tasks
{
    using System;
    using System.Collections.Generic;
    using Elnero.Playback.Client.Shared.Tasks.Interfaces;
    using TorroRen.Tasks;

    [TaskParameter("Name", true)]
    [TaskParameter("Key", true)]
    [TaskParameter("Value", true)]
    public class ConfigurationSetValueTask : ITask
    {
        /// <summary>
        /// Gets the unique task identifier
        /// </summary>
        public object ID => CommonTasks.ConfigurationSetValue;

        /// <summary>
        /// Gets the display name
        /// </summary>
        public string DisplayName => "Set Configuration Value";

        /// <summary>
        /// Gets the description
        /// </summary>
        public string Description => "Apply the specified configuration value";

        /// <summary>
        /// Gets or sets the task execution
        /// </summary>
        public Func<ITask, Dictionary<string, string>, string> Execute { get; set; }

        /// <summary>
        /// Gets whether to mark the instance done before Execute is run
        /// </summary>
        public bool MarkDoneBeforeExecuting => false;
    }
}
