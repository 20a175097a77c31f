/*
 * Fixed GUID identifiers for the three RS232 stop-bit settings: one, one and a half, and two stop
 * bits.
 */
using System;

namespace Elnero.Splash.Player.ScreenCommands.Enumerations
{
    public static class RS232NbStopBits
    {
        public static readonly Guid One = new Guid("AFCD790B-C2B9-434D-90A0-3CFCBD369FA3");
        public static readonly Guid OnePointFive = new Guid("BFC1EEFE-68C3-4807-ADBE-9CFF94CB1E0C");
        public static readonly Guid Two = new Guid("FBFD8907-9BEA-4E02-BE39-B65BFDB18D68");
    }
}
