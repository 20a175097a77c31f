namespace Elnero.Playback.Client.Shared.Tasks.Models
{
    using System;

    /// <summary>
    /// Represends a task instance
    /// </summary>
    public class TaskInstance
    {
        /// <summary>
        /// Gets or sets the unique task instance ID
        /// </summary>
        public Guid TaskInstanceID { get; set; }

        /// <summary>
        /// Gets or sets the unique task ID
        /// </summary>
        public string TaskID { get; set; }

        /// <summary>
        /// Gets or sets the run date
        /// </summary>
        public DateTime Run { get; set; }

        /// <summary>
        /// Gets or sets whether to run the task immediately
        /// </summary>
        public bool Immediately { get; set; }

        /// <summary>
        /// Gets or sets the serialized parameters
        /// </summary>
        public string Parameters { get; set; }
    }
}
