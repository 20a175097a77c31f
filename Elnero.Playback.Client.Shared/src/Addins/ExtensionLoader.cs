using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Elnero.Playback.Client.Shared.Logging;
using Mono.Addins;

namespace Elnero.Playback.Client.Shared.Addins {
    /// <summary>
    /// Creates the objects registered at an add-in extension path, falling back to a default type
    /// when no extension is registered there (or the add-in engine is not initialised).
    /// </summary>
    public static class ExtensionLoader {
        private static readonly ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static T LoadExtension<T>(string path, Type defaultType) {
            return LoadExtension<T>(path, defaultType, null);
        }

        public static T LoadExtension<T>(string path, Type defaultType, object[] args) {
            var type = GetTypes(path).FirstOrDefault() ?? defaultType;
            logger.DebugFormat("Loading [{0}] for extension path [{1}]", type, path);
            return (T) Activator.CreateInstance(type, args);
        }

        public static IEnumerable<T> LoadExtensions<T>(string path) {
            return GetTypes(path).Select(type => (T) Activator.CreateInstance(type)).ToList();
        }

        /// <summary>
        /// The registered extension listed first in order (by full type name); else the first one
        /// registered; null when there is none.
        /// </summary>
        public static T LoadOrderedExtension<T>(string path, params string[] order) where T : class {
            var type = Order(GetTypes(path), order).FirstOrDefault();
            return type == null ? null : (T) Activator.CreateInstance(type);
        }

        public static T LoadOrderedExtension<T>(string path, Type defaultType, string[] order) {
            var type = Order(GetTypes(path), order).FirstOrDefault() ?? defaultType;
            return (T) Activator.CreateInstance(type);
        }

        private static IEnumerable<Type> Order(IEnumerable<Type> types, string[] order) {
            return types.OrderBy(t => {
                var index = Array.IndexOf(order, t.FullName);
                return index < 0 ? int.MaxValue : index;
            });
        }

        private static List<Type> GetTypes(string path) {
            if (!AddinManager.IsInitialized) {
                return new List<Type>();
            }

            try {
                return AddinManager.GetExtensionNodes(path).OfType<TypeExtensionNode>().Select(n => n.Type).ToList();
            } catch (Exception ex) {
                logger.Warn("Cannot read extension path [" + path + "]", ex);
                return new List<Type>();
            }
        }
    }
}
