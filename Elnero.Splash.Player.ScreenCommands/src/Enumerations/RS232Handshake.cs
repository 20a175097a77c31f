/*
 * Fixed GUID identifiers for the four RS232 handshake modes, held as static read-only fields so a
 * configuration can name a mode by its identifier.
 */
using System;

namespace Elnero.Splash.Player.ScreenCommands.Enumerations
{
    public static class RS232Handshake
    {
        public static readonly Guid None = new Guid("800F5216-4228-495C-BC52-F0A60B16E4C2");
        public static readonly Guid RequestToSend = new Guid("3C493E5C-120C-426D-9868-DD85910EAF30");
        public static readonly Guid RequestToSendXOnXOff = new Guid("F325969B-3E3A-416F-88FC-DC125D321D96");
        public static readonly Guid XOnXOff = new Guid("000c3471-3f88-47c7-b321-a6771d299577");
    }
}
