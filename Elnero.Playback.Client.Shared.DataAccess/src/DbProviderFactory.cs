/*
 * Wraps the framework's provider factory for a single connection setting. The provider is resolved
 * once, at construction, from the settings' provider name. Each Create method then delegates to
 * that provider, and new connections also get the configured connection string.
 */
using System;
using System.Data.Common;

namespace Elnero.Playback.Client.Shared.DataAccess {
    public sealed class DbProviderFactory {
        private System.Data.Common.DbProviderFactory frameworkFactory;
        private ConnectionStringSettings connectionStringSettings;

        public DbProviderFactory(ConnectionStringSettings settings) {
            if (settings == null) {
                throw new ArgumentNullException("settings cannot be null");
            }

            connectionStringSettings = settings;
            // Resolution is eager, so an unregistered provider name fails here rather than at the
            // first Create call.
            frameworkFactory = GetFrameworkFactory(connectionStringSettings.ProviderName);
        }

        public string ProviderName       { get { return connectionStringSettings.ProviderName; } }
        public string ConnectionString   { get { return connectionStringSettings.ConnectionString; } }
 
        public System.Data.IDbCommand CreateCommand() {
            return frameworkFactory.CreateCommand();
        }

        public System.Data.IDbConnection CreateConnection() {
            var connection = frameworkFactory.CreateConnection();

            // Only connections are given the connection string; commands, parameters and adapters
            // come back unconfigured.
            connection.ConnectionString = connectionStringSettings.ConnectionString;

            return connection;
        }

        public System.Data.IDbDataParameter CreateParameter() {
            return frameworkFactory.CreateParameter();
        }

        public System.Data.IDbDataAdapter CreateDataAdapter() {
            return frameworkFactory.CreateDataAdapter();
        }

        private System.Data.Common.DbProviderFactory GetFrameworkFactory(string providerName) {
            return System.Data.Common.DbProviderFactories.GetFactory(providerName);
        }
    }
}
