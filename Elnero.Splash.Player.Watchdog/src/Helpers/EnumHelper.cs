/*
 * Tests, after converting both values to int, whether the first flags value holds every bit of the
 * second; EnumHasFlag(dow, All) therefore needs all seven day bits.
 */
using System;

namespace Elnero.Splash.Player.Watchdog.Helpers
{
    public class EnumHelper
    {
        public static bool EnumHasFlag<TEnum>(TEnum toCheck, TEnum checkAgainst) where TEnum : struct
        {
            int checkAgainstInt = Convert.ToInt32(checkAgainst);
            int toCheckInt = Convert.ToInt32(toCheck);

            return (checkAgainstInt & toCheckInt) == checkAgainstInt;
        }
    }
}
