/*
 * Shared helpers for data objects: one builds a column-name-to-position map together with a
 * matching select statement, and the others convert string-to-string attribute dictionaries to and
 * from JSON, logging and returning a fallback instead of throwing on failure.
 */
using System;
using System.Collections.Generic;
using Elnero.Playback.Client.Shared.Logging;
using Newtonsoft.Json;

namespace Elnero.Playback.Client.Shared.DataAccess {
    public abstract class BaseDataObject {
        private static readonly ILogger _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The caller's map is cleared and refilled so each name maps to its index in columns,
        /// which is also its position in the select list; a repeated name makes Add throw. Example:
        /// {"id","name"} and table t give id→0, name→1 and "select id,name from t".
        /// </summary>
        protected static void PopulateSelectCache(string[] columns, string tableName, ref Dictionary<string, int> columnCache, ref string selectSql) {
            columnCache.Clear();
            for (var i = 0; i < columns.Length; i++) {
                columnCache.Add(columns[i], i);
            }

            selectSql = string.Format("select {0} from {1}", string.Join(",", columns), tableName);
        }

        public static Dictionary<string, string> DeserializeAttributes(string value, string tableName = "") {
            try {
                return value != null ? JsonConvert.DeserializeObject<Dictionary<string, string>>(value) : new Dictionary<string, string>();
            } catch (Exception) {
                _logger.Error(string.Format("Failed to deserialize {0} attributes : {1}", tableName, value));
                return new Dictionary<string, string>();
            }
        }

        public static string SerializeAttributes(Dictionary<string, string> value, string tableName = "") {
            try {
                return value != null ? JsonConvert.SerializeObject(value) : null;
            } catch (Exception) {
                _logger.Error(string.Format("Failed to serialize {0} attributes : {1}", tableName, value));
                return null;
            }
        }
    }
}
