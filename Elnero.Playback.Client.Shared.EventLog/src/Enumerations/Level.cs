namespace Elnero.Playback.Client.Shared.EventLog.Enumerations
{
    public enum Level
    {
        /// <SecurityEvent 
        ///		Value="0"
        ///		Description="A security audit access attempt was successful"
        /// />
        SuccessAudit, 
        /// <SecurityEvent
        ///		Value="1"
        ///		Description="A security audit access attempt was unsuccessful"
        /// />
        FailureAudit, 
        /// <SystemEvent 
        ///		Value="2"
        ///		Description="An information event"
        ///	/>
        Information, 
        /// <SystemEvent 
        ///		Value="3"
        ///		Description="Something questionable has occurred"
        /// />
        Warning, 
        /// <SystemEvent 
        ///		Value="4"
        ///		Description="An error event"
        /// />
        Error
    }
}
