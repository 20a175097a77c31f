/*
 * Reads the attributes of type T that are declared directly on a member or type, ignoring
 * inheritance, and returns them typed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Elnero.Playback.Shared
{
    public static class Reflection
    {
        /// <summary>
        /// Returns the first match, or default(T) (null for reference types) when there is none.
        /// </summary>
        public static T GetCustomAttribute<T>(ICustomAttributeProvider provider)
        {
            return GetCustomAttributes<T>(provider).FirstOrDefault();
        }

        public static List<T> GetCustomAttributes<T>(ICustomAttributeProvider provider)
        {
            // The false argument skips attributes inherited from base types.
            var arr = provider.GetCustomAttributes(typeof (T), false);

            var l = new List<T>();
            foreach (object o in arr)
            {
                // The provider was asked for type T, so each cast is expected to succeed.
                l.Add((T) o);
            }
            return l;
        }
    }
}
