/*
 * Holds a named connection string and an optional provider name, both readable only inside this
 * assembly.
 */
namespace Elnero.Playback.Client.Shared.DataAccess {
    public sealed class ConnectionStringSettings {
        internal string Name { get; set; }
        internal string ProviderName { get; set; }
        internal string ConnectionString { get; set; }

        public ConnectionStringSettings() { }

        /// <summary>
        /// ProviderName stays null unless the three-argument overload is used.
        /// </summary>
        public ConnectionStringSettings(string name, string connectionString) {
            Name = name;
            ConnectionString = connectionString;
        }

        public ConnectionStringSettings(string name, string connectionString, string providerName) : this(name, connectionString) {
            ProviderName = providerName;
        }
    }
}
