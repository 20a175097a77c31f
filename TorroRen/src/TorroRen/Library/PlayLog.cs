/*
 * An immutable record of one play of a design at a given time, optionally tied to a booking, zone
 * and takeover. The public constructor sets every value once, chaining to the private one for the
 * two required values.
 */
using System;

namespace TorroRen.Library
{
    public class PlayLog : IPlayLog
    {
        public Guid DesignID { get; private set; }
        public Guid? BookingID { get; private set; }

        public DateTime Played { get; private set; }
        public Guid? ZoneID { get; private set; }

        public Guid? TakeOverID { get; private set; }

        private PlayLog(Guid designID, DateTime played)
        {
            DesignID = designID;
            Played = played;
        }

        public PlayLog(Guid designID, DateTime played, Guid? bookingID, Guid? zoneID, Guid? takeOverID)
            : this(designID, played)
        {
            BookingID = bookingID;
            ZoneID = zoneID;
            TakeOverID = takeOverID;
        }
    }
}
