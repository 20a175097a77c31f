/*
 * Adapts an IEventEntryWriter into an application-error logger: both methods forward to the writer
 * with the source id fixed at construction, the Application log and the Error level.
 */
using Elnero.Playback.Client.Shared.EventLog.Interface;
using System;

namespace Elnero.Playback.Client.Shared.EventLog
{
    public class PlayerEventLogger : IPlayerEventLogger
    {
        private readonly IEventEntryWriter _eventWriter;

        private readonly Guid _eventSourceId;

        public PlayerEventLogger(IEventEntryWriter eventLogService, Guid eventSourceId)
        {
            _eventWriter = eventLogService;
            _eventSourceId = eventSourceId;
        }

        public void WriteApplicationError(Exception exception, string userMessage)
        {
            // The userMessage becomes the entry's data text, and this overload passes no numeric
            // code.
            _eventWriter.WriteEntry(_eventSourceId, Enumerations.LogType.Application, Enumerations.Level.Error, userMessage, exception);
        }

        public void WriteApplicationError(int code, string userMessage, Exception exception)
        {
            // Passes the caller's code through unchanged.
            _eventWriter.WriteEntry(_eventSourceId, Enumerations.LogType.Application, Enumerations.Level.Error, code, userMessage, exception);
        }
    }
}
