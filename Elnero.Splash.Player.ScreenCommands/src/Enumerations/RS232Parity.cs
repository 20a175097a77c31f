/*
 * Fixed GUID identifiers for the five RS232 parity settings, held as static read-only fields on a
 * static class so configured identifiers can be compared against them by value.
 */
using System;

namespace Elnero.Splash.Player.ScreenCommands.Enumerations
{
    public static class RS232Parity
    {
        public static readonly Guid None = new Guid("D4CF9A61-25E3-4F44-90CF-C8B11E8BBF27");
        public static readonly Guid Even = new Guid("073087BB-AD58-48CE-B576-BEDCA80C6440");
        public static readonly Guid Odd = new Guid("E496BA18-9875-4CB1-B78C-1DD1CEFE44E1");
        public static readonly Guid Mark = new Guid("CFF030F5-2657-42B4-B71B-E8E20514F4C9");
        public static readonly Guid Space = new Guid("3A5B9BB7-07BB-4F4D-8601-4CA05A9E3708");
    }
}
