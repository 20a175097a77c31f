/*
 * Exercises the shared data access layer against a temporary SQLite file. It covers parameterised
 * execution and queries, the schema migrator's version kept in CoreMetadata, and the extension
 * loader when its path holds no extensions. Each test instance gets a fresh file path, which
 * Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Elnero.Playback.Client.Shared.Addins;
using Elnero.Playback.Client.Shared.DataAccess;
using Elnero.Splash.Player.Extension;
using Xunit;

namespace Tests.Shared
{
    public class DataAccessTests : IDisposable
    {
        private readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

        public void Dispose()
        {
            File.Delete(file);
        }

        [Fact]
        public void SqliteRoundTripWithParameters()
        {
            using (var dalc = new SqliteDalc(file))
            {
                dalc.Execute("create table T (ID integer, Name varchar(50))");
                // The apostrophe goes in as a parameter value, so it needs no quoting and must
                // come back unchanged.
                dalc.Execute("insert into T (ID, Name) values (@id, @name)",
                    new[] { dalc.CreateInParameter("@id", DbType.Int32, 1), dalc.CreateInParameter("@name", DbType.String, "o'hara") });
                var names = dalc.Query("select Name from T where ID = 1", r => r.GetString(0)).ToList();
                Assert.Equal(new[] { "o'hara" }, names);
                // The scalar form of Query returns the first column of the single row.
                Assert.Equal(1, dalc.Query<int>("select count(*) from T"));
            }
        }

        [Fact]
        public void SchemaMigratorRunsOnlyStepsAboveStoredVersion()
        {
            using (var dalc = new SqliteDalc(file))
            {
                dalc.Execute("create table CoreMetadata (Property varchar(100), Value varchar(100))");
                var migration = new SchemaMigration("Ext");
                migration.Commands[0] = "create table A (X integer)";
                // Runs step 0 and records the version under "Ext.SchemaVersion" in CoreMetadata.
                SchemaMigrator.Migrate(dalc, migration);

                migration.Commands[1] = "insert into A (X) values (1)";
                SchemaMigrator.Migrate(dalc, migration);
                // Only the first of these two calls runs step 1. The second finds the stored
                // version at 1 and runs nothing, so A holds a single row.
                SchemaMigrator.Migrate(dalc, migration);

                Assert.Equal(1, dalc.Query<int>("select count(*) from A"));
                Assert.Equal("1", dalc.Query<string>("select Value from CoreMetadata where Property = 'Ext.SchemaVersion'"));

                migration.Commands.Remove(1);
                // Without step 1 the migration ends below the stored version 1, and Migrate throws
                // instead of running anything.
                Assert.Throws<SchemaMigrationException>(() => SchemaMigrator.Migrate(dalc, migration));
            }
        }

        [Fact]
        public void ExtensionLoaderFallsBackToDefaultType()
        {
            // No extension is registered at this path, so the loader builds the given default
            // type.
            var list = ExtensionLoader.LoadExtension<IList<int>>("/Tests/NoSuchPath", typeof(List<int>));
            Assert.IsType<List<int>>(list);
            Assert.Empty(ExtensionLoader.LoadExtensions<IList<int>>("/Tests/NoSuchPath"));
            // The ordered lookup falls back to null when nothing at the path matches the named
            // type.
            Assert.Null(ExtensionLoader.LoadOrderedExtension<IList<int>>("/Tests/NoSuchPath", "System.Collections.Generic.List`1"));
        }
    }
}
