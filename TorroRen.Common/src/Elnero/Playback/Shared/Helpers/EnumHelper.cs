using System;
using System.Linq;

namespace Elnero.Playback.Shared.Helpers
{
    public class EnumHelper
    {
        /// <summary>
        /// True when every bit of checkAgainst is set in toCheck, so checking against 0 is always
        /// true. Values outside int range make Convert.ToInt32 throw OverflowException.
        /// </summary>
        public static bool EnumHasFlag<TEnum>(TEnum toCheck, TEnum checkAgainst) where TEnum : struct
        {
            //The 'enum' we receive as a parameter is the value we want to check
            //if it has the flag we are checking agaist.

            //Since we cant write: if (someArg.HasFlag<TEnum>(SomeEnum.SomeValue))
            //to see if the passed arg has the value we want to check agianst
            //we need to convert both to int's and then do the comparison.
            var param = Convert.ToInt32(checkAgainst);
            var value = Convert.ToInt32(toCheck);

            //Check the arg against its self and see if its equal.
            return (param & value) == param;
        }

        /// <summary>
        /// ORs toAppend into appendTo in place, and a flag already set stays unchanged. The
        /// boxed-int cast back works only for enums whose underlying type is int; others throw
        /// InvalidCastException.
        /// </summary>
        public static void AddFlagToEnum<TEnum>(ref TEnum appendTo, TEnum toAppend) where TEnum : struct
        {
            //The type we are appending is required to be an enum as we do not support
            //adding flags to anything but enums. So we need to convert both to int's to
            //add the flag to our base or 'appendTo' enum.
            var appendToValue = Convert.ToInt32(appendTo);
            var toAppendValue = Convert.ToInt32(toAppend);

            //Set the by reference 'appendTo' to combine the previous value with the one to append.
            appendTo = (TEnum) (object) (toAppendValue | appendToValue);
        }

        /// <summary>
        /// Returns defaultOutput for null, blank or unknown names. It still throws
        /// ArgumentException when TEnum is not an enum.
        /// </summary>
        public static TEnum Parse<TEnum>(string value, bool ignoreCase, TEnum defaultOutput) where TEnum : struct
        {
            TEnum output;
            return !TryParse(value, ignoreCase, defaultOutput, out output) ? defaultOutput : output;
        }

        public static bool TryParse<TEnum>(string value, bool ignoreCase, TEnum defaultOutput, out TEnum output)
            where TEnum : struct
        {
            output = defaultOutput;
            return TryParseEnum(value, ignoreCase, ref output);
        }

        private static bool TryParseEnum<TEnum>(string value, bool ignoreCase, ref TEnum output)
            where TEnum : struct
        {
            if (!typeof (TEnum).IsEnum)
            {
                throw new ArgumentException("Type is not an enum");
            }

            if (value == null)
            {
                return false;
            }

            // Surrounding spaces are ignored, so " Monday " matches Monday.
            value = value.Trim();

            if (value.Length == 0)
            {
                return false;
            }

            // Only declared names match, so numeric strings and comma-joined flags return false.
            // Two members sharing a value give the same name, and ToDictionary then throws
            // ArgumentException.
            var valueDict = Enum.GetValues(typeof (TEnum)).Cast<TEnum>().ToDictionary(t => t.ToString(), t => (int) (object) t);

            var found = false;

            foreach (var valuePair in valueDict)
            {
                //Checked by a boolean because we dont want to reset because of an inner compare fail.
                if (ignoreCase)
                {
                    if (String.Compare(valuePair.Key, value, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        continue;
                    }
                }
                else
                {
                    if (!valuePair.Key.Equals(value))
                    {
                        continue;
                    }
                }

                // Parses the declared name rather than the input, so the result does not depend on
                // the input's casing.
                output = (TEnum)Enum.Parse(typeof(TEnum), valuePair.Key);
                found = true;
                break;
            }

            return found;
        }
    }
}
