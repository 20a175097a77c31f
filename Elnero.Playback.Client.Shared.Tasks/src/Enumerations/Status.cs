namespace Elnero.Playback.Client.Shared.Tasks.Enumerations
{
    public enum Status
    {
        /// <summary>
        /// The task instance completed successfully
        /// </summary>
        Success,
        
        /// <summary>
        /// The task instance failed
        /// </summary>
        Failed,
        
        /// <summary>
        /// The task instance was cancelled
        /// </summary>
        Cancelled,

        /// <summary>
        /// The task instance expired
        /// </summary>
        Expired
    }
}
