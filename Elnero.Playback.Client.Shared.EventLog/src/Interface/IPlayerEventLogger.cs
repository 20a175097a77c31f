/*
 * Declares a logger for application errors, with or without a numeric code.
 */
using System;

namespace Elnero.Playback.Client.Shared.EventLog.Interface
{
    public interface IPlayerEventLogger
    {
        void WriteApplicationError(Exception exception, string userMessage);
        void WriteApplicationError(int code, string userMessage, Exception exception);
    }
}
