using System;

namespace Elnero.Playback.Client.Shared.Communication.Ftp
{
    public static class FtpListParser
    {
        /// <summary>
        /// FTP listings give no year for files of the last months, so a listed time is read in the
        /// current year. One that then lies in the future (beyond a day, for servers on local time)
        /// is from the year before.
        /// </summary>
        public static DateTime AdjustTimestampToWithinLastYear(DateTime timestamp)
        {
            return timestamp > DateTime.UtcNow.AddDays(1) ? timestamp.AddYears(-1) : timestamp;
        }
    }
}
