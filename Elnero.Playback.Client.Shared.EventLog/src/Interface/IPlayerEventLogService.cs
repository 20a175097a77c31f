/*
 * Extends the entry writer with an overload that tags entries with optional design, zone and
 * booking ids, plus a query for the skipped-HTML-spot logging flag.
 */
using System;
using Elnero.Playback.Client.Shared.EventLog.Enumerations;

namespace Elnero.Playback.Client.Shared.EventLog.Interface
{
    public interface IPlayerEventLogService : IEventEntryWriter
    {
        void WriteEntry(Guid sourceID,
            LogType log,
            Level level,
            int code,
            string data,
            Guid? designID,
            Guid? zoneID,
            Guid? bookingID,
            Exception exception);

        bool GetEnableLoggingSkippedHtmlSpots();
    }
}
