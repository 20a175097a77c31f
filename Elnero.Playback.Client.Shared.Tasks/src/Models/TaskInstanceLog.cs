namespace Elnero.Playback.Client.Shared.Tasks.Models
{
    using System;
    using System.Text;
    using Elnero.Playback.Client.Shared.Tasks.Enumerations;

    /// <summary>
    /// Represents a single entry in the task log
    /// </summary>
    public class TaskInstanceLog
    {
        /// <summary>
        /// Gets or sets the task instance id
        /// </summary>
        public Guid TaskInstanceID { get; set; }

        /// <summary>
        /// Gets or sets the date it was executed
        /// </summary>
        public DateTime Ran { get; set; }

        /// <summary>
        /// Gets or sets the status to log
        /// </summary>
        public Status Status { get; set; }

        /// <summary>
        /// Gets or sets the result to log
        /// </summary>
        public string Result { get; set; }

        /// <summary>
        /// Gets or sets the exception to log
        /// </summary>
        public string Exception { get; set; }

        /// <summary>
        /// Gets the size in bytes of the log entry
        /// </summary>
        public int DataSizeInBytes
        {
            get
            {
                var size = 28;
                size += string.IsNullOrEmpty(this.Result) ? 0 : Encoding.Unicode.GetByteCount(this.Result);
                size += string.IsNullOrEmpty(this.Exception) ? 0 : Encoding.Unicode.GetByteCount(this.Exception);
                return size;
            }
        }
    }
}
