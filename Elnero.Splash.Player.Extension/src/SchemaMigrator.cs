/*
 * Brings an extension's database schema up to the highest version in its migration, storing the
 * installed version in a CoreMetadata row named after the migration ID. A missing row is first
 * created with the value -1. Then each version above the installed one runs in ascending order,
 * together with an update of that row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Elnero.Playback.Client.Shared.DataAccess;
using Elnero.Playback.Client.Shared.Logging;

namespace Elnero.Splash.Player.Extension {
  public static class SchemaMigrator {
    static readonly ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    public static void Migrate(IDalc dalc, ISchemaMigration migration) {
      // Initialize installation schema version if it doesn't already exist
      var schemaPath = migration.ID + ".SchemaVersion";
      var schemaVersionCount = dalc.Query<int>("select Count(*) from CoreMetadata where Property = '" + schemaPath + "'");
      if (schemaVersionCount <= 0) {
        // -1 means nothing is installed yet, so with keys 0, 1 and 2 all three commands run.
        dalc.Execute("insert into CoreMetadata (Property, Value) values ('" + schemaPath + "', '" + -1 + "')");
      }

      var installedVersion = dalc.Query<int>("select Value from CoreMetadata where Property = '" + schemaPath + "'");
      // With no commands, the row is still created but nothing else happens.
      if (!migration.Commands.Any()) {
        return;
      }

      var currentVersion = migration.Commands.Keys.Max();
      if (installedVersion > currentVersion) {
        throw new SchemaMigrationException(string.Format("Database schema version {0} is too high", installedVersion));
      }

      if (installedVersion < currentVersion) {
        logger.InfoFormat("Migrating extension [{0}] schema from version {1} to version {2}", migration.ID, installedVersion, currentVersion);
        for (var i = installedVersion + 1; i <= currentVersion; i++) {
          // A gap in the keys throws KeyNotFoundException here, outside the wrapping try.
          var migrationCommand = migration.Commands[i];
          try {
            // Each step's command and its version update are passed together, so the stored
            // version advances one step at a time.
            dalc.Execute(new List<string>() {
                           migrationCommand,
                           String.Format("update CoreMetadata set Value = '{0}' where Property = '{1}'",
                                         i, schemaPath)
                         });
          } catch(Exception ex) {
            throw new SchemaMigrationException("Unexpected error migrating database schema", ex);
          }
        }
      } else {
        logger.InfoFormat("Extension [{0}] schema is up-to-date", migration.ID);
      }
    }
  }
}
