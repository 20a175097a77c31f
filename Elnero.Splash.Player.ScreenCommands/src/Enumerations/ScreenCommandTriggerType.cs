/*
 * GUID identifiers for when a screen command fires, matched against each command's TriggerTypeID
 * in ScreenCommandsService: on entering or leaving operating hours, repeatedly during or outside
 * them, or always.
 */
using System;

namespace Elnero.Splash.Player.ScreenCommands.Enumerations
{
    public class ScreenCommandTriggerType
    {
        public static readonly Guid EnteredOperatingHours = new Guid("5211F67E-441C-49D0-97E9-5182BEB1676A");
        public static readonly Guid ExitedOperatingHours = new Guid("09A7F9D4-233A-476B-BA38-C10550EBF131");
        public static readonly Guid DuringOperatingHours = new Guid("03220310-2F10-43E7-85AF-2BB43B12007E");
        public static readonly Guid OutsideOperatingHours = new Guid("400500F9-20F1-4B92-BBD8-0891478E394A");
        public static readonly Guid Always = new Guid("68F60ED5-6B90-497A-AAA5-067E142DB2BA");
    }
}
