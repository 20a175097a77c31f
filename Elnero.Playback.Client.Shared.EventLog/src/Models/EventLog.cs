/*
 * Holds one stored event entry, with the exception kept as text and optional design, zone and
 * booking links, and estimates its own size in bytes.
 */
using System;
using Elnero.Playback.Client.Shared.EventLog.Enumerations;

namespace Elnero.Playback.Client.Shared.EventLog.Models
{
    public class EventLog
    {
        public Guid EventID { get; set; }
        public Guid SourceID { get; set; }
        public LogType Log { get; set; }
        public Level Level { get; set; }
        public int Code { get; set; }
        public string Data { get; set; }
        public string Exception { get; set; }
        public DateTime LoggedUtc { get; set; }
        public Guid? DesignID { get; set; }
        public Guid? ZoneID { get; set; }
        public Guid? BookingID { get; set; }
        /// <summary>
        /// Adds the UTF-16 byte counts of Data and Exception to a fixed 52, skipping null or empty
        /// strings; e.g. Data "abc" with no exception gives 52 + 6 = 58.
        /// </summary>
        public int DataSizeInBytes
        {
            get
            {
                //24 + 24 + 4 
                var size = 52; 
                if(!string.IsNullOrEmpty(Data))
                    size += System.Text.Encoding.Unicode.GetByteCount(Data);
                if(!string.IsNullOrEmpty(Exception))
                    size += System.Text.Encoding.Unicode.GetByteCount(Exception);
                return size;
            }
        }
    }
}
