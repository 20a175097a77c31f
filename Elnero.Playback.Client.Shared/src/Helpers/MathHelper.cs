/*
 * Integer helpers: greatest common divisor by Euclid's method, least common multiple of a pair or
 * a list built on it, and clamping to a range.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elnero.Playback.Client.Shared.Helpers {
    public static class MathHelper {
        public static int GCD(int value1, int value2)
        {
            const int zero = 0;

            // Either argument being zero throws, which also makes both LCM methods throw on any
            // zero.
            if (value1 == zero || value2 == zero) {
                throw new ArgumentOutOfRangeException();
            }

            int mod;
            int a = 1, b = Math.Abs(value2), c = Math.Abs(value1);

            // Shortcuts for equal values or one dividing the other. For example, (12, 4) returns 4
            // without looping.
            if (c == b) {
                return c;
            } else if (c > b && c % b == zero) {
                return b;
            } else if (b > c && b % c == zero) {
                return c;
            }

            // Euclid's loop: c takes the old b and b takes the remainder. For example, (12, 18)
            // steps to (18, 12), then (12, 6), then (6, 0), and returns a = 6.
            while (b != zero) {
                mod = c % b;
                a = b;
                c = a;
                b = mod;
            }

            return a;
        }

        public static int LCM(int value1, int value2)
        {
            int v1 = Math.Abs(value1), v2 = Math.Abs(value2);

            // Dividing before multiplying keeps the intermediate value small. checked throws
            // OverflowException if the product does not fit an int. For example, (4, 6) gives 4 /
            // 2 * 6 = 12.
            return checked((v1 / MathHelper.GCD(v1, v2)) * v2);
        }

        public static int LCM(List<int>values)
        {
            if (values.Count == 0) {
                return 1;
            }

            // This consumes the list. The last two entries are replaced by their LCM until one
            // remains, so the caller's list ends up holding only the result.
            while (values.Count > 1) {
                int first = values[values.Count - 1];
                values.RemoveAt(values.Count - 1);

                int second = values[values.Count - 1];
                values.RemoveAt(values.Count - 1);

                values.Add(LCM(first, second));
            }

            return values.First();
        }

        public static int Clamp(int value, int inclusiveMinimum, int inclusiveMaximum)
        {
            if (value < inclusiveMinimum) {
                return inclusiveMinimum;
            }

            if (value > inclusiveMaximum) {
                return inclusiveMaximum;
            }

            return value;
        }
    }
}
