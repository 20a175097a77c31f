/*
 * Declares the writer contract for event entries: each overload takes a source id, log type, level
 * and message text, with an optional exception and numeric code.
 */
using System;
using Elnero.Playback.Client.Shared.EventLog.Enumerations;

namespace Elnero.Playback.Client.Shared.EventLog.Interface
{
    public interface IEventEntryWriter
    {
        void WriteEntry(Guid sourceID, 
            LogType log, 
            Level level, 
            string data);
        void WriteEntry(Guid sourceID, 
            LogType log, 
            Level level, 
            string data, 
            Exception exception);
        void WriteEntry(Guid sourceID,
            LogType log,
            Level level,
            int code,
            string data,
            Exception exception);
    }
}
