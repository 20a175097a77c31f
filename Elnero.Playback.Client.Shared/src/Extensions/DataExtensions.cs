/*
 * Helpers for ADO.NET readers and parameters: lazy row projection, bulk parameter adding, and
 * typed value reads that turn DBNull into default(T) and convert to the underlying type of
 * nullable targets.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;

namespace Elnero.Playback.Client.Shared.Extensions {
    public static class DataExtensions {
        public static IEnumerable<T> Select<T>(this IDataReader reader, Func<IDataRecord, T> projection)
        {
            // This is lazy: rows are read only as the result is enumerated. The reader itself is
            // passed each time, so the projection must copy out values before the next Read.
            while (reader.Read()) {
                yield return projection(reader);
            }
        }

        public static void AddRange<T>(this IDataParameterCollection parameters, IEnumerable<T> items)
            where T : IDbDataParameter
        {
            foreach (T item in items) {
                parameters.Add(item);
            }
        }

        public static T GetValue<T>(this IDataRecord reader, string columnName)
        {
            return GetValue<T>(reader[columnName]);
        }

        public static T GetValue<T>(this object[] values, int ordinal)
        {
            return GetValue<T>(values[ordinal]);
        }

        private static T GetValue<T>(object value)
        {
            Type targetType = typeof(T);

            // DBNull gives default(T), for example null for int? or 0 for int.
            if (value != DBNull.Value) {
                if (!IsNullableType(targetType)) {
                    return (T) Convert.ChangeType(value, targetType);
                } else {
                    NullableConverter ntype = new NullableConverter(targetType);

                    // Converts to the underlying type, then the cast unboxes into the nullable.
                    // For example, a long 5 read as int? becomes the int 5, then the int? 5.
                    return (T) Convert.ChangeType(value, ntype.UnderlyingType);
                }
            }

            return default(T);
        }

        private static bool IsNullableType(Type valueType)
        {
            return valueType.IsGenericType && valueType.GetGenericTypeDefinition() == typeof(Nullable<>);
        }
    }
}
