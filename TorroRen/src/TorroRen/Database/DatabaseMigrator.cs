/*
 * Brings a local SQLite database up to the newest schema version this class defines. When
 * CoreMetadata is absent, Migrate first builds the base tables and records schema version 0. It
 * then reads the stored 'Database.SchemaVersion', loads any patch versions into _patchVersions,
 * and uses reflection to find every private instance method tagged with
 * DatabaseMigrationMethodAttribute. Each step numbered above the stored version, up to the highest
 * tag, runs in ascending order, and the stored version is rewritten after each step returns true.
 * Steps change tables with plain SQL through the one shared BaseDalc, and two of them consult
 * _patchVersions to skip columns a patched database already has.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Elnero.Playback.Client.Shared.DataAccess;
using Elnero.Playback.Client.Shared.Logging;
using Hyena;
using TorroRen.Library;

namespace TorroRen.Database
{
    /// <summary>
    /// Migration steps are found only on this class, so a new step must be added here as a
    /// parameterless private instance method that returns bool and carries the next unused version
    /// number.
    /// </summary>
    internal class DatabaseMigrator
    {
        /// <summary>
        /// One logger shared by all instances, named after this class through the declaring type of
        /// the running method.
        /// </summary>
        private static readonly ILogger _logger = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Every statement in this class goes through this object. The constructor stores it
        /// without checks, so a null value only fails when Migrate first calls TableExists on it.
        /// </summary>
        private readonly BaseDalc _dalc;
        /// <summary>
        /// Assigned by Migrate before any step runs, and read by MigrateVersion33 and
        /// MigrateVersion44. It stays null until Migrate reaches that assignment, so those steps
        /// depend on being invoked only from Migrate's loop.
        /// </summary>
        private List<double> _patchVersions;

        public DatabaseMigrator(BaseDalc dataAccess)
        {
            _dalc = dataAccess;
        }

        /// <summary>
        /// Raised once, after the base schema statements have executed without an exception, and
        /// only on the path where CoreMetadata was missing. A handler that throws is wrapped in
        /// DatabaseMigrationException as if schema creation had failed.
        /// </summary>
        public event EventHandler OnDatabaseSchemaCreated;

        /// <summary>
        /// A fresh database gets the base schema with version 0, and then, with 83 as the highest
        /// tag, runs steps 1 through 83. A database stored at 80 runs steps 81, 82 and 83. One
        /// stored at 84 throws before anything changes. One stored at 83 only logs. In every case
        /// that does not throw, the patch and trigger calls at the end still run.
        /// </summary>
        public void Migrate()
        {
            // The presence of CoreMetadata alone decides whether the base schema is built. A
            // database that has other Core tables but no CoreMetadata has those listed tables
            // dropped and recreated empty.
            if ( !_dalc.TableExists( "CoreMetadata" ) )
            {
                CreateSchemaAndInitialise();
            }

            // The varchar Value is read as an int. CreateSchemaAndInitialise seeds it with '0',
            // and the loop below overwrites it with each step's number as that step finishes.
            var key =
                _dalc.Query<int>( "select Value from CoreMetadata where Property = 'Database.SchemaVersion'" );
            // This must be loaded before the loop below, because steps 33 and 44 check this list
            // while they run. When there is no PatchDbVersions table the list is empty, so both of
            // those steps add their columns.
            _patchVersions = GetPatchVersions();

            // iterate through the available migration methods to find out what the current database schema version number is from the methods tagged with the DatabaseMigrationMethodAttribute.
            var methods = ( from m in GetType().GetMethods( BindingFlags.Instance | BindingFlags.NonPublic )
                where m.GetCustomAttributes( false ).Any( x => x is DatabaseMigrationMethodAttribute )
                select new
                {
                    // Only methods matched by BindingFlags.Instance | NonPublic are examined, so a
                    // public or static method with the attribute is never run. Each entry pairs
                    // the MethodInfo with the Version of its first
                    // DatabaseMigrationMethodAttribute.
                    Method = m,
                    Version = ( (DatabaseMigrationMethodAttribute)
                                   m.GetCustomAttributes( false ).First( x => x is DatabaseMigrationMethodAttribute ) )
                                   .Version
                } )
                .ToList();
            // With no tagged methods, the stored version is logged but never compared against
            // anything.
            if ( methods.Any() )
            {
                // The target is the highest tag number, not the count of steps. A gap in the
                // numbering is therefore only detected when the loop reaches the missing number.
                var version = methods.Max( x => x.Version );
                // A stored version above every tag means no step here matches the database. The
                // exception leaves Migrate at once, so no step, patch call or trigger update runs.
                if ( key > version )
                {
                    throw new DatabaseMigrationException( string.Format( "Database schema version {0} is too high",
                        key ) );
                }
                else if ( key < version )
                {
                    _logger.InfoFormat( "Migrating database schema from version {0} to version {1}", key, version );
                    // The loop runs from key + 1 to the highest tag inclusive; with key 80 and a
                    // highest tag of 83, i takes 81, 82 and 83. Every integer in that range needs
                    // a tagged method, because First throws InvalidOperationException when none
                    // matches. If two methods share a number, First takes whichever one GetMethods
                    // happens to list first.
                    for ( var i = key + 1; i <= version; i++ )
                    {
                        // Invoke passes no arguments and the result is cast to bool, so each step
                        // must be parameterless and return bool. An exception thrown inside a step
                        // reaches the caller wrapped in TargetInvocationException, not
                        // DatabaseMigrationException, and the stored version still shows the last
                        // step that completed.
                        if ( ( bool )methods
                                   .Where( m => m.Version == i )
                                   .Select( m => m.Method )
                                   .First()
                                   .Invoke( this, null ) )
                        {
                            // update version
                            _dalc.Execute( String.Format( "update CoreMetadata set Value = '{0}' " +
                                                          "where Property = 'Database.SchemaVersion'", i ) );
                        }
                        else
                        {
                            // Reached only when a step returns false. The version row then keeps
                            // the previous number, and the remaining steps, patch call and trigger
                            // update are skipped.
                            throw new DatabaseMigrationException( String.Format(
                                "Unexpected error migrating database schema at version [{0}]", i ) );
                        }
                    }
                }
                else
                {
                    // Equal stored and highest versions mean there is nothing to run.
                    _logger.InfoFormat( "Database schema version {0} is up-to-date", key );
                }
            }
            else
            {
                _logger.InfoFormat( "Database schema version {0} is up-to-date", key );
            }

            RunCurrentPatchVersions();
            // This runs after the version handling on every call that does not throw, even when no
            // step ran. It therefore sets the CoreConfigurationUpdateTrigger row back to enabled
            // each time Migrate completes.
            EnableCoreConfigurationUpdateTrigger();
        }

        /// <summary>
        /// Sets Enable to 1 on the row that the CoreConfigurationUpdateTracker trigger from step 82
        /// checks. While it is 1, any UPDATE of CoreConfiguration sets
        /// 'CoreConfiguration.WasThereAManualUpdatePerformed' to 'true'. Migrate only gets here
        /// after the steps up to the highest tag have run, and those include step 82, which creates
        /// TriggerSettings. If the row were missing, the UPDATE would simply match nothing.
        /// </summary>
        private void EnableCoreConfigurationUpdateTrigger()
        {
            _dalc.Execute( @"UPDATE TriggerSettings
                            SET Enable=1
                            WHERE Name='CoreConfigurationUpdateTrigger'" );
        }

        /// <summary>
        /// Builds the version-0 schema as one list of statements handed to BaseDalc in a single
        /// Execute call. The list drops the base tables if they exist, creates them with their
        /// foreign-key indexes, and seeds the version row with '0'. An exception from that call, or
        /// from an OnDatabaseSchemaCreated handler, is rethrown as DatabaseMigrationException with
        /// the original as InnerException.
        /// </summary>
        private void CreateSchemaAndInitialise()
        {
            _logger.Info( "Creating and initialising database schema" );

            // Order in this list matters. The drops come first so the creates don't meet leftover
            // tables. Each table is created after any table its foreign keys name, for example
            // CorePlayer before CoreFaceLayout, and CoreDesigns before CoreZoneLoopSpots.
            var statements = new List<string>();

            // remove any existing schema objects
            statements.Add( "drop table if exists CoreMetadata" );
            // Each drop uses 'if exists', so this list works both on an empty file and on one
            // holding some of these tables.
            statements.Add( "drop table if exists CoreConfiguration" );

            statements.Add( "drop table if exists CorePlayer" );
            statements.Add( "drop table if exists CoreFaceLayout" );
            statements.Add( "drop table if exists CoreZoneLayout" );

            statements.Add( "drop table if exists CoreZoneLoops" );
            statements.Add( "drop table if exists CoreZoneLoopSpots" );

            statements.Add( "drop table if exists CoreDesigns" );

            statements.Add( "drop table if exists CorePlayLog" );

            statements.Add( "drop table if exists CoreEventSource" );
            statements.Add( "drop table if exists CoreEventLog" );

            statements.Add( "drop table if exists CoreTasks" );
            statements.Add( "drop table if exists CoreTaskLog" );

            // build the schema

            // CoreMetadata
            statements.Add( @"
                create table CoreMetadata (
                    Property    varchar not null,
                    Value       varchar not null,
                    primary key ( Property )
                );" );

            // initialise the schema version
            statements.Add( "insert into CoreMetadata (Property, Value) values ('Database.SchemaVersion', '0');" );


            // CoreConfiguration
            statements.Add( @"
                create table CoreConfiguration (
                    Key     varchar not null,
                    Value   varchar not null,
                    primary key ( Key )
                );" );

            // CorePlayer
            statements.Add( @"
                create table CorePlayer (
                    PlayerID            guid not null,
                    HardwareKey         char(32) not null,
                    PrimaryMacAddress   char(17) not null,
                    LastCheckInUtc      datetime null,
                    primary key ( PlayerID )
                );" );

            // CoreFaceLayout
            statements.Add( @"
                create table CoreFaceLayout (
                    FaceID      guid not null,
                    PlayerID    guid not null,
                    Height      int not null,
                    Width       int not null,
                    X           int not null,
                    Y           int not null,
                    primary key ( FaceID ),
                    foreign key ( PlayerID ) references CorePlayer ( PlayerID )
                );" );
            // Indexes the foreign key column so a player's faces can be found without scanning
            // CoreFaceLayout. Each child table below gets a similar index on its foreign key
            // column.
            statements.Add( "create index IX_CoreFaceLayout_CorePlayer on CoreFaceLayout ( PlayerID );" );

            // CoreZoneLayout
            statements.Add( @"
                create table CoreZoneLayout (
                    ZoneID  guid not null,
                    FaceID  guid not null,
                    Height  int not null,
                    Width   int not null,
                    X       int not null,
                    Y       int not null,
                    primary key ( ZoneID ),
                    foreign key ( FaceID ) references CoreFaceLayout ( FaceID )
                );" );
            // Zones hang off faces by FaceID. Steps 12, 16, 31 and others later add columns to
            // this table, and step 76 rebuilds it.
            statements.Add( "create index IX_CoreZoneLayout_CoreFaceLayout on CoreZoneLayout ( FaceID );" );

            // CoreDesigns
            statements.Add( @"
                create table CoreDesigns (
                    DesignID    guid not null,
                    BundleID    guid null,
                    BundleOrder int null,
                    URN varchar not null,
                    DurationMs  int null,
                    Checksum    varchar not null,
                    primary key ( DesignID )
                );" );

            // CoreZoneLoops
            statements.Add( @"
                create table CoreZoneLoops (
                    ZoneLoopID      guid not null,
                    ZoneID          guid not null,
                    Start           bigint not null,
                    End             bigint not null,
                    LengthS         int not null,
                    FixedSpots      bit not null,
                    Overbookable    bit not null,
                    primary key ( ZoneLoopID ),
                    foreign key ( ZoneID ) references CoreZoneLayout ( ZoneID )
                );" );
            // Loops are looked up by zone. Later steps add columns to CoreZoneLoops only through
            // ALTER TABLE, so this table is never rebuilt.
            statements.Add( "create index IX_CoreZoneLoops_CoreZoneLayout on CoreZoneLoops ( ZoneID );" );

            // CoreZoneLoopSpots
            statements.Add( @"
                create table CoreZoneLoopSpots (
                    ZoneLoopSpotID  guid not null,
                    ZoneLoopID      guid not null,
                    BookingID       guid null,
                    BundleID        guid null,
                    LengthS         int not null,
                    Start           bigint not null,
                    End             bigint not null,
                    StartTimeS      int null,
                    EndTimeS        int null,
                    WeekDays        int null,
                    PlayOrder       int null,
                    primary key ( ZoneLoopSpotID ),
                    foreign key ( ZoneLoopID ) references CoreZoneLoops ( ZoneLoopID ),
                    foreign key ( BundleID ) references CoreDesigns ( BundleID )
                );" );
            // The spot table is keyed on ZoneLoopSpotID alone here. Step 5 rebuilds it, and step
            // 5's copy relies on these eleven columns staying in this order.
            statements.Add( "create index IX_CoreZoneLoopSpots_CoreZoneLoops on CoreZoneLoopSpots ( ZoneLoopID );" );
            // Spots are also looked up by the bundle they play. Step 5 has to recreate both of
            // these indexes, because dropping the table removes them.
            statements.Add( "create index IX_CoreZoneLoopSpots_CoreDesigns on CoreZoneLoopSpots ( BundleID );" );

            // CorePlayLog
            statements.Add( @"
                    create table CorePlayLog (
                        PlayerID    guid not null,
                        DesignID    guid not null,
                        BookingID   guid null,
                        Played      long not null,
                        foreign key ( PlayerID ) references CorePlayer ( PlayerID )
                );" );
            // CorePlayLog has no primary key, so each play is kept as its own row, even when the
            // player, design and time repeat.
            statements.Add( "create index IX_CorePlayLog_CorePlayer on CorePlayLog ( PlayerID );" );

            // CoreEventSource
            statements.Add( @"
                    create table CoreEventSource (
                        SourceID    guid not null,
                        Name        varchar not null,
                        primary key ( SourceID )
                );" );

            // CoreEventLog rows name their source through SourceID, which is why CoreEventSource
            // is created just before this table. LoggedUtc is a bigint, unlike the datetime
            // columns elsewhere.
            statements.Add( @"
                    create table CoreEventLog (
                        EventID     guid not null,
                        SourceID    guid not null,
                        Log         int not null,
                        Level       int not null,
                        Code        int null,
                        Data        varchar null,
                        Exception   varchar null,
                        LoggedUtc   bigint not null,
                        primary key ( EventID ),
                        foreign key ( SourceID ) references CoreEventSource ( SourceID )
                );" );
            // Event rows are indexed by source. Step 43 later adds design, zone and booking
            // columns to this table without indexes.
            statements.Add( "create index IX_CoreEventLog_CoreEventSource on CoreEventLog ( SourceID );" );

            // CoreTasks
            statements.Add( @"
                    create table CoreTasks (
                        TaskInstanceID  guid not null,
                        TaskID          varchar not null,
                        Run             bigint not null,
                        Immediately     bit not null,
                        Parameters      varchar null,
                        primary key ( TaskInstanceID )
                );" );

            // CoreTaskLog
            statements.Add( @"
                    create table CoreTaskLog (
                        TaskInstanceID  guid not null,
                        Ran             long not null,
                        Status          int not null,
                        Result          varchar null,
                        Exception       varchar null,
                        primary key ( TaskInstanceID )
                );" );

            // execute all schema creation statements
            try
            {
                // The whole list goes to BaseDalc in one call. How statements before a failing one
                // are treated is up to BaseDalc.Execute. Either way, the catch below turns any
                // failure into DatabaseMigrationException.
                _dalc.Execute( statements );

                // notify
                if ( OnDatabaseSchemaCreated != null )
                {
                    // This is raised inside the try block, so a handler's exception is reported as
                    // a schema creation failure, and the success log line below is skipped.
                    OnDatabaseSchemaCreated( this, new EventArgs() );
                }
            }
            catch ( Exception e )
            {
                // Migrate does not catch this exception, so no version is read and no step runs
                // after a failed build.
                throw new DatabaseMigrationException(
                    "An unexpected error occurred creating and initialising the database schema. Check the InnerException for details.",
                    e );
            }

            // Logged only after both the statements and any event handlers have finished without
            // throwing.
            _logger.Info( "Database schema created and initialised" );
        }


        // perform upgrade to version 1
        [DatabaseMigrationMethod( 1 )]
        private bool MigrateVersion1()
        {
            // Step 1 changes nothing. It exists so the loop finds a method for number 1, because
            // every number from the stored version up to the highest tag must have a step.
            return true;
        }

        // perform upgrade to version 2
        [DatabaseMigrationMethod( 2 )]
        private bool MigrateVersion2()
        {
            // add locking capability
            _dalc.Execute( "alter table CoreDesigns add column Locked bit not null default 0" );
            // SQLite requires a non-null default when ALTER TABLE adds a NOT NULL column, and that
            // default also fills the new column in every existing row. Here every existing design
            // starts unlocked with Locked set to 0.
            return true;
        }

        /// <summary>
        /// LockedBy is nullable, so no default is needed and existing designs get NULL.
        /// </summary>
        [DatabaseMigrationMethod( 3 )]
        private bool MigrateVersion3()
        {
            // add LockedBy
            _dalc.Execute( "alter table CoreDesigns add column LockedBy guid null" );
            return true;
        }

        /// <summary>
        /// Like step 1, this step only keeps the numbering unbroken. Without it, Migrate would
        /// throw InvalidOperationException for any database stored below version 4.
        /// </summary>
        [DatabaseMigrationMethod( 4 )]
        private bool MigrateVersion4()
        {
            return true;
        }

        // perform upgrade to version 5
        [DatabaseMigrationMethod( 5 )]
        private bool MigrateVersion5()
        {
            // fix ill-formed schema 

            // zone loop spot table has FK to bundle, but the primary key did not include the bundle
            // ID so creating new versions of the same bundle for the same spot overwrote the previous one
            // create new table and copy data to it, rename the tables
            // data will also be overwritten once all the new data arrives on a subsequent active version

            _dalc.Execute( @"
                create table TmpZoneLoopSpots (
                    ZoneLoopSpotID  guid not null,
                    ZoneLoopID      guid not null,
                    BookingID       guid null,
                    BundleID        guid null,
                    LengthS         int not null,
                    Start           bigint not null,
                    End             bigint not null,
                    StartTimeS      int null,
                    EndTimeS        int null,
                    WeekDays        int null,
                    PlayOrder       int null
                );" );
            // TmpZoneLoopSpots has the same eleven columns, in the same order, that
            // CoreZoneLoopSpots has at this version, but no keys. The select * therefore copies
            // every row by position. A difference in column count would make this insert fail.
            _dalc.Execute( "insert into TmpZoneLoopSpots select * from CoreZoneLoopSpots" );
            // Dropping the table also removes its two indexes, which is why both are created again
            // after the rebuild.
            _dalc.Execute( "drop table CoreZoneLoopSpots" );
            // SQLite cannot change a primary key in place, so the table is recreated. The key
            // becomes (ZoneLoopSpotID, BundleID, Start, End), and the foreign keys are declared as
            // before.
            _dalc.Execute( @"
                create table CoreZoneLoopSpots (
                    ZoneLoopSpotID  guid not null,
                    ZoneLoopID      guid not null,
                    BookingID       guid null,
                    BundleID        guid null,
                    LengthS         int not null,
                    Start           bigint not null,
                    End             bigint not null,
                    StartTimeS      int null,
                    EndTimeS        int null,
                    WeekDays        int null,
                    PlayOrder       int null,
                    primary key ( ZoneLoopSpotID, BundleID, Start, End ),
                    foreign key ( ZoneLoopID ) references CoreZoneLoops ( ZoneLoopID ),
                    foreign key ( BundleID ) references CoreDesigns ( BundleID )
                );" );
            _dalc.Execute( "create index IX_CoreZoneLoopSpots_CoreZoneLoops on CoreZoneLoopSpots ( ZoneLoopID );" );
            _dalc.Execute( "create index IX_CoreZoneLoopSpots_CoreDesigns on CoreZoneLoopSpots ( BundleID );" );
            // Rows copied back must be unique on the new key. Because the old key was
            // ZoneLoopSpotID alone, no two old rows share an ID, so none can clash on the wider
            // key.
            _dalc.Execute( "insert into CoreZoneLoopSpots select * from TmpZoneLoopSpots" );
            // The staging table is removed only after the copy back, so until then every row
            // exists in at least one table.
            _dalc.Execute( "drop table TmpZoneLoopSpots" );

            return true;
        }

        // perform upgrade to version 6 - add PlayToEnd
        [DatabaseMigrationMethod( 6 )]
        private bool MigrateVersion6()
        {
            // Existing designs get PlayToEnd 0 from the default. Steps 2 to 13 add CoreDesigns
            // columns in the exact order that step 14's select * copy depends on.
            _dalc.Execute( "alter table CoreDesigns add column PlayToEnd bit not null default 0" );
            return true;
        }

        // perform upgrade to version 7 - add volume
        [DatabaseMigrationMethod( 7 )]
        private bool MigrateVersion7()
        {
            // Existing designs get Volume 50 from the default.
            _dalc.Execute( "alter table CoreDesigns add column Volume int not null default 50" );
            return true;
        }

        // perform upgrade to version 8 - add stretch
        [DatabaseMigrationMethod( 8 )]
        private bool MigrateVersion8()
        {
            // Existing designs get Stretch 1 from the default.
            _dalc.Execute( "alter table CoreDesigns add column Stretch int not null default 1" );
            return true;
        }

        // perform upgrade to version 9 - add width
        [DatabaseMigrationMethod( 9 )]
        private bool MigrateVersion9()
        {
            // Existing designs get Width 0 from the default; step 10 adds Height the same way.
            _dalc.Execute( "alter table CoreDesigns add column Width int not null default 0" );
            return true;
        }

        // perform upgrade to version 10 - add height
        [DatabaseMigrationMethod( 10 )]
        private bool MigrateVersion10()
        {
            // Height is the last column added by this group of steps; only TriggeredByBundleID
            // comes after it before step 14's rebuild.
            _dalc.Execute( "alter table CoreDesigns add column Height int not null default 0" );
            return true;
        }

        // perform upgrade to version 11 - add table for tracking partial downloads
        [DatabaseMigrationMethod( 11 )]
        private bool MigrateVersion11()
        {
            // CorePartialDownloads is keyed by TempFileID. CurrentChunkIndex may be NULL while
            // BytesDownloaded must always hold a count.
            _dalc.Execute( @"
                    create table CorePartialDownloads (
                        TempFileID             guid not null,
                        ServerFileID           guid not null,
                        BytesDownloaded        bigint not null,
                        CurrentChunkIndex      int null,
                        primary key ( TempFileID )
                );" );
            return true;
        }

        // perform upgrade to version 12 - add zone synchronization
        [DatabaseMigrationMethod( 12 )]
        private bool MigrateVersion12()
        {
            // Existing zones start with synchronization off.
            _dalc.Execute( "alter table CoreZoneLayout add column EnableSynchronization bit not null default 0" );
            // The master ID is nullable, so it needs no default. Step 76 rebuilds CoreZoneLayout
            // without this column, which drops it and its values.
            _dalc.Execute( "alter table CoreZoneLayout add column SynchronizationMasterID guid null" );
            return true;
        }

        // perform upgrade to version 13 - add if a bundle is triggered by a bundle
        [DatabaseMigrationMethod( 13 )]
        private bool MigrateVersion13()
        {
            // Nullable, so existing designs get NULL. This is the fourteenth CoreDesigns column,
            // which is the count step 14 expects.
            _dalc.Execute( "alter table CoreDesigns add column TriggeredByBundleID guid null" );
            return true;
        }

        // perform upgrade to version 14 - add bundle id to designs
        [DatabaseMigrationMethod( 14 )]
        private bool MigrateVersion14()
        {
            // TmpCoreDesigns lists the fourteen columns CoreDesigns holds at version 13 in the
            // order they were added: the six base columns, then those from steps 2, 3, 6, 7, 8, 9,
            // 10 and 13. The select * below copies by position, so this order must match exactly.
            _dalc.Execute( @"
                create table TmpCoreDesigns (
                    DesignID    guid not null,
                    BundleID    guid null,
                    BundleOrder int null,
                    URN varchar not null,
                    DurationMs  int null,
                    Checksum    varchar not null, 
                    Locked bit not null default 0, 
                    LockedBy guid null, 
                    PlayToEnd bit not null default 0, 
                    Volume int not null default 50, 
                    Stretch int not null default 1, 
                    Width int not null default 0, 
                    Height int not null default 0, 
                    TriggeredByBundleID guid null,
                    primary key ( DesignID )
                );" );
            // This copies every design unchanged into the staging table, which has the same
            // primary key and the BundleID column still nullable.
            _dalc.Execute( @"insert into TmpCoreDesigns select * from CoreDesigns;" );
            // The old table has to be dropped because SQLite cannot change a column's nullability
            // or a primary key with ALTER TABLE.
            _dalc.Execute( "drop table CoreDesigns;" );

            // BundleID becomes NOT NULL, and the key widens to (DesignID, BundleID), so one design
            // ID can appear once per bundle. A staged row whose BundleID is null fails the NOT
            // NULL rule during the copy back.
            _dalc.Execute( @"
                create table CoreDesigns (
                    DesignID    guid not null,
                    BundleID    guid not null,
                    BundleOrder int null,
                    URN varchar not null,
                    DurationMs  int null,
                    Checksum    varchar not null, 
                    Locked bit not null default 0, 
                    LockedBy guid null, 
                    PlayToEnd bit not null default 0, 
                    Volume int not null default 50, 
                    Stretch int not null default 1, 
                    Width int not null default 0, 
                    Height int not null default 0, 
                    TriggeredByBundleID guid null,
                    primary key ( DesignID, BundleID )
                );" );

            // Column order is identical in both tables, so select * maps each value to the same
            // column.
            _dalc.Execute( @"insert into CoreDesigns select * from TmpCoreDesigns;" );
            // The staging table is dropped last, after every row is back in CoreDesigns.
            _dalc.Execute( "drop table TmpCoreDesigns;" );

            return true;
        }

        // perform upgrade to version 15 - add files & checksum for additional files external to designs
        [DatabaseMigrationMethod( 15 )]
        private bool MigrateVersion15()
        {
            // CoreDesignAdditionalFiles records named files per design with a checksum and
            // modification time. Step 32 drops this table.
            _dalc.Execute( @"
                create table CoreDesignAdditionalFiles (
                    DesignAdditionalFileID guid not null,
                    DesignID guid not null,
                    Name varchar not null,
                    Checksum varchar not null,
                    LastModifiedOnUtc datetime not null,
                    FileID guid not null,
                    primary key ( DesignAdditionalFileID )
                );" );
            // Both columns are added to existing designs, with the feature off by default and no
            // folder name.
            _dalc.Execute( "alter table CoreDesigns add column " +
                           "EnableExternalAdditionalFiles bit not null default 0;" );
            _dalc.Execute( "alter table CoreDesigns add column " +
                           "ExternalAdditionalFilesFolderName varchar null;" );
            return true;
        }

        // perform upgrade to version 16 - add file transitions and fading to layout/design
        [DatabaseMigrationMethod( 16 )]
        private bool MigrateVersion16()
        {
            // Zone transitions start disabled with a zero duration, so existing zones behave as
            // before the step.
            _dalc.Execute( "alter table CoreZoneLayout add column EnableTransitions bit not null default 0;" );
            _dalc.Execute( "alter table CoreZoneLayout add column TransitionDurationMs int not null default 0;" );
            _dalc.Execute( "alter table CoreDesigns add column DisableTransitions bit not null default 0;" );
            return true;
        }

        // perform upgrade to version 17 - add valid from/to dates for designs
        [DatabaseMigrationMethod( 17 )]
        private bool MigrateVersion17()
        {
            // Both bounds are nullable, so existing designs get NULL for each.
            _dalc.Execute( "alter table CoreDesigns add column ValidFromUtc datetime null;" );
            _dalc.Execute( "alter table CoreDesigns add column ValidUntilUtc datetime null;" );
            return true;
        }

        // perform upgrade to version 18 - add saturation level for designs
        [DatabaseMigrationMethod( 18 )]
        private bool MigrateVersion18()
        {
            // Existing designs get Saturation 1.
            _dalc.Execute( "alter table CoreDesigns add column Saturation int not null default 1;" );
            return true;
        }

        /// <summary>
        /// Adds a nullable group name to each design.
        /// </summary>
        [DatabaseMigrationMethod( 19 )]
        private bool MigrateVersion19()
        {
            _dalc.Execute( "alter table CoreDesigns add column DesignGroup varchar null;" );
            return true;
        }

        // perform upgrade to version 20 - add do not play compliant design
        [DatabaseMigrationMethod( 20 )]
        private bool MigrateVersion20()
        {
            // Existing designs get DoNotPlay 0.
            _dalc.Execute( "alter table CoreDesigns add column DoNotPlay bit not null default 0;" );
            return true;
        }

        // insert CorePlayerVariables & CoreDesignEvents tables.
        [DatabaseMigrationMethod( 21 )]
        private bool MigrateVersion21()
        {
            // Player variables are keyed by their own ID, so Name is not unique here.
            _dalc.Execute( @"
                create table CorePlayerVariables (
                    PlayerVariableID  guid not null,
                    Name varchar not null,
                    Value varchar not null,
                    primary key ( PlayerVariableID )
                );" );
            // Each event row holds a trigger code, an action code and optional Params for one
            // design.
            _dalc.Execute( @"
                create table CoreDesignEvents (
                    DesignEventID  guid not null,
                    DesignID guid not null,
                    TriggerCode varchar not null,
                    ActionCode varchar not null,
                    Params varchar null,
                    primary key ( DesignEventID ),
                    foreign key ( DesignID ) references CoreDesignEvents ( DesignID )
                );" );
            // This index is built on CoreDesigns(DesignID) under a CoreDesignEvents name. Step 23
            // drops it and recreates it around its CoreDesigns rebuild, and step 29 moves it onto
            // CoreDesignEvents.
            _dalc.Execute( "create index IX_CoreDesignEvents_CoreDesigns on CoreDesigns ( DesignID );" );
            return true;
        }

        // insert ContentCategoryID into the CoreDesigns table.
        [DatabaseMigrationMethod( 22 )]
        private bool MigrateVersion22()
        {
            // Nullable, so existing designs get NULL. Step 23 removes this column again.
            _dalc.Execute( "alter table CoreDesigns add column ContentCategoryID guid null;" );
            return true;
        }

        // insert CoreDesignContentCategories table.
        [DatabaseMigrationMethod( 23 )]
        private bool MigrateVersion23()
        {
            // Design-to-category links get their own table, with the same Locked and LockedBy pair
            // used on designs.
            _dalc.Execute( @"
                create table CoreDesignContentCategories (
                    DesignContentCategoryID  guid not null,
                    DesignID  guid not null,
                    ContentCategoryID  guid not null,
                    Locked bit not null default 0, 
                    LockedBy guid null, 
                    primary key ( DesignContentCategoryID )
                );" );
            // rebuild the CoreDesigns table to remove the FK designID from ContentCategoryID in CoreDesigns.
            _dalc.Execute( @"CREATE TABLE TmpCoreDesigns (
                    DesignID    guid not null,
                    BundleID    guid not null,
                    BundleOrder int null,
                    URN varchar not null,
                    DurationMs  int null,
                    Checksum    varchar not null, 
                    Locked bit not null default 0, 
                    LockedBy guid null, 
                    PlayToEnd bit not null default 0, 
                    Volume int not null default 50, 
                    Stretch int not null default 1, 
                    Width int not null default 0, 
                    Height int not null default 0, 
                    TriggeredByBundleID guid null, 
                    EnableExternalAdditionalFiles bit not null default 0, 
                    ExternalAdditionalFilesFolderName varchar null, 
                    DisableTransitions bit not null default 0, 
                    ValidFromUtc datetime null, 
                    ValidUntilUtc datetime null, 
                    Saturation int not null default 1,
                    DesignGroup varchar null,
                    DoNotPlay bit not null default 0,
                    ContentCategoryID guid null,
                    primary key ( DesignID, BundleID )
                );" );
            // The staging table lists the 23 columns CoreDesigns holds at version 22 in their
            // added order, ending with ContentCategoryID from step 22, because select * copies by
            // position.
            _dalc.Execute( @"insert into TmpCoreDesigns select * from CoreDesigns;" );
            // The index from step 21 sits on CoreDesigns and is dropped by name before that table
            // goes. The step recreates it under the same name once the new table exists.
            _dalc.Execute( @"drop index IX_CoreDesignEvents_CoreDesigns" );
            // The drop comes after the staging copy, so the designs remain in TmpCoreDesigns.
            _dalc.Execute( "drop table CoreDesigns;" );
            // The recreated table has the same 22 columns and key as before, without
            // ContentCategoryID.
            _dalc.Execute( @"
                create table CoreDesigns (
                    DesignID    guid not null,
                    BundleID    guid not null,
                    BundleOrder int null,
                    URN varchar not null,
                    DurationMs  int null,
                    Checksum    varchar not null, 
                    Locked bit not null default 0, 
                    LockedBy guid null, 
                    PlayToEnd bit not null default 0, 
                    Volume int not null default 50, 
                    Stretch int not null default 1, 
                    Width int not null default 0, 
                    Height int not null default 0, 
                    TriggeredByBundleID guid null, 
                    EnableExternalAdditionalFiles bit not null default 0, 
                    ExternalAdditionalFilesFolderName varchar null, 
                    DisableTransitions bit not null default 0, 
                    ValidFromUtc datetime null, 
                    ValidUntilUtc datetime null, 
                    Saturation int not null default 1,
                    DesignGroup varchar null,
                    DoNotPlay bit not null default 0,
                    primary key ( DesignID, BundleID )
                );" );

            // Columns are named explicitly, so ContentCategoryID is left behind in the staging
            // table. No rows are moved into CoreDesignContentCategories here, so those category
            // values are lost when the staging table is dropped.
            _dalc.Execute( @"insert into CoreDesigns select DesignID, BundleID, BundleOrder, URN, DurationMs, Checksum, Locked, LockedBy, PlayToEnd, Volume, Stretch, Width, Height, TriggeredByBundleID, EnableExternalAdditionalFiles, ExternalAdditionalFilesFolderName, DisableTransitions, ValidFromUtc, ValidUntilUtc, Saturation, DesignGroup, DoNotPlay from TmpCoreDesigns;" );
            _dalc.Execute( "drop table TmpCoreDesigns;" );
            // The index name was freed by the explicit drop earlier in this step, so it can be
            // created again here.
            _dalc.Execute( "create index IX_CoreDesignEvents_CoreDesigns on CoreDesigns ( DesignID );" );
            return true;
        }

        [DatabaseMigrationMethod( 24 )]
        private bool MigrateVersion24()
        {
            // Spot saturation is a float. Existing spots get 1.
            _dalc.Execute( "alter table CoreZoneLoopSpots add column Saturation float not null default 1;" );
            return true;
        }

        [DatabaseMigrationMethod( 25 )]
        private bool MigrateVersion25()
        {
            // Nullable, so existing spots get NULL.
            _dalc.Execute( "alter table CoreZoneLoopSpots add column FollowedByBookingID guid null;" );
            return true;
        }

        [DatabaseMigrationMethod( 26 )]
        private bool MigrateVersion26()
        {
            // Existing play log rows get a NULL ZoneID.
            _dalc.Execute( "alter table CorePlayLog add column ZoneID guid null;" );
            return true;
        }

        [DatabaseMigrationMethod( 27 )]
        private bool MigrateVersion27()
        {
            // Nullable content type on designs. Step 40 carries it into the rebuilt table.
            _dalc.Execute( "alter table CoreDesigns add column ContentTypeID guid null;" );
            return true;
        }

        [DatabaseMigrationMethod( 28 )]
        private bool MigrateVersion28()
        {
            // Indexes additional files by design. It is removed along with its table in step 32.
            _dalc.Execute(
                "create index IX_CoreDesignAdditionalFiles_CoreDesigns on CoreDesignAdditionalFiles ( DesignID );" );
            return true;
        }

        [DatabaseMigrationMethod( 29 )]
        private bool MigrateVersion29()
        {
            // SQLite has no statement to move an index, and index names are unique within a
            // database. The index must therefore be dropped before the same name can be created on
            // CoreDesignEvents(DesignID).
            _dalc.Execute( "drop index IX_CoreDesignEvents_CoreDesigns" );
            _dalc.Execute( "create index IX_CoreDesignEvents_CoreDesigns on CoreDesignEvents ( DesignID );" );
            return true;
        }

        // perform upgrade to version 30 - priority/silent content
        [DatabaseMigrationMethod( 30 )]
        private bool MigrateVersion30()
        {
            // Existing designs get IsPriority 1 from the default.
            _dalc.Execute( "alter table CoreDesigns add column IsPriority int not null default 1" );
            return true;
        }

        // perform upgrade to version 31 - synchro2PC
        [DatabaseMigrationMethod( 31 )]
        private bool MigrateVersion31()
        {
            // SQLite does not enforce the 64 in nvarchar(64), so longer group names are stored as
            // given.
            _dalc.Execute( "alter table CoreZoneLayout add column SynchronizationGroupName nvarchar(64) null" );
            return true;
        }

        [DatabaseMigrationMethod( 32 )]
        private bool MigrateVersion32()
        {
            // Dropping CoreDesignAdditionalFiles discards its rows and the index from step 28.
            _dalc.Execute( "drop table CoreDesignAdditionalFiles" );
            // The four FTP columns are nullable, so existing designs get NULL for each of them.
            _dalc.Execute( "alter table CoreDesigns add column ExternalAdditionalFilesFTPServer varchar null" );
            _dalc.Execute( "alter table CoreDesigns add column ExternalAdditionalFilesFTPUsername varchar null" );
            _dalc.Execute( "alter table CoreDesigns add column ExternalAdditionalFilesFTPPassword varchar null" );
            _dalc.Execute( "alter table CoreDesigns add column ExternalAdditionalFilesFTPDirectory varchar null" );
            // Each forward-and-store file is keyed by FileID and records where it came from and
            // where it is stored locally. Step 72 replaces this table.
            _dalc.Execute( @"
                create table CoreForwardAndStoreFiles (
                    FileID guid not null,
                    FTPServer varchar not null,
                    FTPDirectory varchar not null,
                    FileName varchar not null,
                    LocalFolder varchar not null,
                    Checksum varchar not null,
                    LastModifiedOnUtc datetime not null,
                    primary key ( FileID )
                );" );
            // A composite index on server and directory, the same pair indexed on the file table
            // below. Step 40 recreates it after rebuilding CoreDesigns.
            _dalc.Execute(
                @"create index IX_CoreDesigns_FTPInfo on CoreDesigns ( ExternalAdditionalFilesFTPServer, ExternalAdditionalFilesFTPDirectory );" );
            // Files are indexed by server and directory. Step 72 recreates this index after
            // dropping and rebuilding the table.
            _dalc.Execute(
                @"create index IX_CoreForwardAndStoreFiles_FTPInfo on CoreForwardAndStoreFiles ( FTPServer, FTPDirectory );" );
            return true;
        }

        [DatabaseMigrationMethod( 33 )]
        private bool MigrateVersion33()
        {
            // List.Contains compares doubles exactly, so the column is skipped only when
            // PatchDbVersions holds exactly 25.025001. In either case the step returns true, so
            // version 33 is recorded.
            if ( !_patchVersions.Contains( 25.025001 ) )
            {
                // Existing zones get 16000 from the default. Step 76 keeps this column with the
                // same default.
                _dalc.Execute( "alter table CoreZoneLayout add column FrameSynchPortRangeStart int not null default 16000" );
            }
            return true;
        }

        [DatabaseMigrationMethod( 34 )]
        private bool MigrateVersion34()
        {
            // Existing designs get DownloadPriority 2 from the default.
            _dalc.Execute( "alter table CoreDesigns add column DownloadPriority int not null default 2" );
            return true;
        }

        /// <summary>
        /// The easing mode column gets a fixed GUID string as its default, and that value fills
        /// every existing zone. Step 76 recreates both columns with the same definitions.
        /// </summary>
        [DatabaseMigrationMethod( 35 )]
        private bool MigrateVersion35()
        {
            // Don't refactor this one!
            _dalc.Execute( "alter table CoreZoneLayout add column TransitionModeIDsStringified nvarchar null" );

            //now, it's because previous player versions does also run this migration query. So don't refactor it!
            _dalc.Execute(
                "alter table CoreZoneLayout add column TransitionEasingModeID guid not null default 'E6BFBBA6-3FB4-4234-8D4A-7F377466F0CA'" );
            return true;
        }

        /// <summary>
        /// Both programmatic columns are nullable, so existing designs get NULL. Step 40 carries
        /// both into its rebuilt table.
        /// </summary>
        [DatabaseMigrationMethod( 36 )]
        private bool MigrateVersion36()
        {
            //Don't refactor this one!
            _dalc.Execute( "alter table CoreDesigns add column ProgrammaticModeID guid null" );

            //now, it's because previous player versions does also run this migration query. So don't refactor it!
            _dalc.Execute( "alter table CoreDesigns add column ProgrammaticUrl nvarchar null" );
            return true;
        }

        [DatabaseMigrationMethod( 37 )]
        private bool MigrateVersion37()
        {
            // Declared bool with default false. Step 40 later converts it to bit, turning the text
            // 'true' into 1 and anything else into 0.
            _dalc.Execute( "alter table CoreDesigns add column ForceFullScreen bool not null default false" );
            return true;
        }

        [DatabaseMigrationMethod( 38 )]
        private bool MigrateVersion38()
        {
            // Also declared bool, and converted by step 40 like ForceFullScreen. The three columns
            // that follow are nullable.
            _dalc.Execute( "alter table CoreDesigns add column PlayExternalFileAsDesign bool not null default false" );
            _dalc.Execute( "alter table CoreDesigns add column ExternalAdditionalFilesExpirationDelayInMin int null" );
            _dalc.Execute( "alter table CoreDesigns add column ExternalAdditionalFilesRefreshRateInMin int null" );
            _dalc.Execute( "alter table CoreDesigns add column ExternalAdditionalFileAsDesignNamePattern nvarchar null" );
            // Every existing design starts as MediaType.Html. The two updates below then
            // reassign it by the file extension at the end of URN.
            _dalc.Execute( String.Format( "alter table CoreDesigns add column MediaType int not null default '{0}'",
                (int)MediaType.Html ) );

            // update MediaType of designs where deprecated column IsVideo is true
            // MediaType is used in server to identify which designs can be scheduled
            // in zones, not IsVideo. during update of DB from deprecated based on
            // IsVideo, we set MediaType = 1 with a true value of IsVIdeo and
            // MediaType = 0 for pictures
            var updateQuery = string.Format( "update CoreDesigns set MediaType = '{0}' where ",
                ( int )MediaType.Video );
            // Each video extension adds one LIKE test ending in " OR ". With two extensions X and
            // Y, the query ends "where UPPER(URN) like '%X' OR UPPER(URN) like '%Y' OR ".
            foreach ( var ext in MediaExtensions.Video )
            {
                updateQuery += string.Format( "UPPER(URN) like '%{0}' OR ", ext );
            }
            // Remove cuts off the last four characters, which are the trailing " OR ". This needs
            // at least one extension in the list; with none, the cut would eat into "where" and
            // the statement would fail.
            updateQuery = updateQuery.Remove( updateQuery.Length - 4 );
            // The video update runs first. A URN matched by neither list keeps the default set
            // when the column was added.
            _dalc.Execute( updateQuery );

            // The image update runs second, so a URN ending in an extension that appears in both
            // lists ends up as Image.
            updateQuery = string.Format( "update CoreDesigns set MediaType = '{0}' where ",
                ( int )MediaType.Image );
            foreach ( var ext in MediaExtensions.Image )
            {
                updateQuery += string.Format( "UPPER(URN) like '%{0}' OR ", ext );
            }
            // Same trim as for the video query, with the same need for a non-empty extension list.
            updateQuery = updateQuery.Remove( updateQuery.Length - 4 );
            _dalc.Execute( updateQuery );

            return true;
        }

        [DatabaseMigrationMethod( 39 )]
        private bool MigrateVersion39()
        {
            // The four alternate geometry columns are nullable, so existing zones get NULL for
            // each.
            _dalc.Execute( "alter table CoreZoneLayout add column AlternateX int null" );
            _dalc.Execute( "alter table CoreZoneLayout add column AlternateY int null" );
            _dalc.Execute( "alter table CoreZoneLayout add column AlternateWidth int null" );
            _dalc.Execute( "alter table CoreZoneLayout add column AlternateHeight int null" );
            return true;
        }

        [DatabaseMigrationMethod( 40 )]
        private bool MigrateVersion40()
        {
            // done this way for compatibility with sqlite 3.8
            _dalc.Execute( "Alter table CoreDesigns RENAME TO CoreDesignsTemp" );

            // The new CoreDesigns lists 37 columns: the 22 kept by step 23, then those added by
            // steps 27, 30, 32, 34, 36, 37 and 38. ForceFullScreen and PlayExternalFileAsDesign
            // are now bit with default 0.
            _dalc.Execute( @"
                create table CoreDesigns (
                    DesignID                          guid not null,
                    BundleID                          guid not null,
                    BundleOrder                       int null,
                    URN                               varchar not null,
                    DurationMs                        int null,
                    Checksum                          varchar not null, 
                    Locked                            bit not null default 0, 
                    LockedBy                          guid null, 
                    PlayToEnd                         bit not null default 0, 
                    Volume                            int not null default 50, 
                    Stretch                           int not null default 1, 
                    Width                             int not null default 0, 
                    Height                            int not null default 0, 
                    TriggeredByBundleID               guid null, 
                    EnableExternalAdditionalFiles     bit not null default 0, 
                    ExternalAdditionalFilesFolderName varchar null, 
                    DisableTransitions                bit not null default 0, 
                    ValidFromUtc                      datetime null, 
                    ValidUntilUtc                     datetime null, 
                    Saturation                        int not null default 1,
                    DesignGroup                       varchar null,
                    DoNotPlay                         bit not null default 0,

                    ContentTypeID                               guid null,
                    IsPriority                                  int not null default 1,
                    ExternalAdditionalFilesFTPServer            varchar null,
                    ExternalAdditionalFilesFTPUsername          varchar null,
                    ExternalAdditionalFilesFTPPassword          varchar null,
                    ExternalAdditionalFilesFTPDirectory         varchar null,
                    DownloadPriority                            int not null default 2,
                    ProgrammaticModeID                          guid null,
                    ProgrammaticUrl                             nvarchar null,
                    ForceFullScreen                             bit not null default 0,
                    PlayExternalFileAsDesign                    bit not null default 0,
                    ExternalAdditionalFilesExpirationDelayInMin int null,
                    ExternalAdditionalFilesRefreshRateInMin     int null,
                    ExternalAdditionalFileAsDesignNamePattern   nvarchar null,
                    MediaType                                   int not null default 3,
                    primary key(DesignID, BundleID)
                );" );

            // Values are normalised in the renamed table before the copy. 'true' becomes 1, and
            // the next update sets every value that is not 1 to 0, so 'false' becomes 0 and 1
            // stays 1.
            _dalc.Execute( @"update CoreDesignsTemp set ForceFullScreen = 1 where ForceFullScreen = 'true';" );
            _dalc.Execute( @"update CoreDesignsTemp set ForceFullScreen = 0 where ForceFullScreen <> 1;" );

            // The same two-pass conversion is applied to PlayExternalFileAsDesign. The order
            // matters: running the second update first would turn 'true' into 0.
            _dalc.Execute( @"update CoreDesignsTemp set PlayExternalFileAsDesign = 1 where PlayExternalFileAsDesign = 'true';" );
            _dalc.Execute( @"update CoreDesignsTemp set PlayExternalFileAsDesign = 0 where PlayExternalFileAsDesign <> 1;" );

            // Columns are named explicitly, so the copy does not depend on the column order of
            // CoreDesignsTemp.
            _dalc.Execute( @"insert into CoreDesigns
                    select
                    DesignID, BundleID, BundleOrder, URN, DurationMs,
                    Checksum, Locked, LockedBy, PlayToEnd, Volume,
                    Stretch, Width, Height, TriggeredByBundleID, EnableExternalAdditionalFiles,
                    ExternalAdditionalFilesFolderName, DisableTransitions, ValidFromUtc, ValidUntilUtc, Saturation,
                    DesignGroup, DoNotPlay, ContentTypeID, IsPriority, ExternalAdditionalFilesFTPServer,
                    ExternalAdditionalFilesFTPUsername, ExternalAdditionalFilesFTPPassword, ExternalAdditionalFilesFTPDirectory, DownloadPriority, ProgrammaticModeID,
                    ProgrammaticUrl, ForceFullScreen, PlayExternalFileAsDesign, ExternalAdditionalFilesExpirationDelayInMin, ExternalAdditionalFilesRefreshRateInMin,
                    ExternalAdditionalFileAsDesignNamePattern, MediaType
                from CoreDesignsTemp; " );
            // Dropping the renamed table also drops the FTP index it carried over from step 32.
            _dalc.Execute( "drop table CoreDesignsTemp" );

            // SQLite keeps indexes attached to a renamed table under their old names. This create
            // must therefore follow the drop of CoreDesignsTemp, or the index name would clash.
            _dalc.Execute(
                @"create index IX_CoreDesigns_FTPInfo on CoreDesigns ( ExternalAdditionalFilesFTPServer, ExternalAdditionalFilesFTPDirectory );" );

            return true;
        }

        [DatabaseMigrationMethod( 41 )]
        private bool MigrateVersion41()
        {
            // Nullable with a default, so existing loops get 10, and inserts that omit the column
            // get 10 too.
            _dalc.Execute( "alter table CoreZoneLoops add column MinSpotLength int default 10" );
            return true;
        }

        [DatabaseMigrationMethod( 42 )]
        private bool MigrateVersion42()
        {
            // Existing zones start with clock synchronization off.
            _dalc.Execute( "alter table CoreZoneLayout add column EnableClockSynchronization bit not null default 0" );
            return true;
        }

        [DatabaseMigrationMethod( 43 )]
        private bool MigrateVersion43()
        {
            // All three are nullable, so existing event rows get NULL for each.
            _dalc.Execute( "alter table CoreEventLog add column DesignID guid null" );
            _dalc.Execute( "alter table CoreEventLog add column ZoneID guid null" );
            _dalc.Execute( "alter table CoreEventLog add column BookingID guid null" );
            return true;
        }

        [DatabaseMigrationMethod( 44 )]
        private bool MigrateVersion44()
        {
            //Don't refactor it! ChannelOrder col will be already created in the 6.3.0.0.
            if ( !_patchVersions.Contains( 40.1690401 ) )
            {
                // As in step 33, an exact match on this double in PatchDbVersions skips the
                // column. The step is still recorded as done either way.
                _dalc.Execute( "alter table CoreZoneLoopSpots add column ChannelOrder int default 0" );
            }
            return true;
        }

        [DatabaseMigrationMethod( 45 )]
        private bool MigrateVersion45()
        {
            // Added with default 0, then every existing zone is set to 1. Only rows inserted later
            // without the column get 0.
            _dalc.Execute( "alter table CoreZoneLayout add column CanPlayFullscreenContent bit not null default 0" );
            _dalc.Execute( "update CoreZoneLayout set CanPlayFullscreenContent = 1" );
            return true;
        }

        [DatabaseMigrationMethod( 46 )]
        private bool MigrateVersion46()
        {
            // The four columns are NOT NULL with defaults of 0, which fill existing rows. Step 72
            // rebuilds the table and drops those defaults.
            _dalc.Execute( "alter table CoreForwardAndStoreFiles add column DurationInMs int not null default 0" );
            _dalc.Execute( "alter table CoreForwardAndStoreFiles add column Width int not null default 0" );
            _dalc.Execute( "alter table CoreForwardAndStoreFiles add column Height int not null default 0" );
            _dalc.Execute( "alter table CoreForwardAndStoreFiles add column GetFileInfo bit not null default 0" );
            return true;
        }

        [DatabaseMigrationMethod( 47 )]
        private bool MigrateVersion47()
        {
            // A nullable text column on spots; existing spots get NULL.
            _dalc.Execute( "alter table CoreZoneLoopSpots add column SeparationCategoryIDs varchar null" );
            return true;
        }

        [DatabaseMigrationMethod( 48 )]
        private bool MigrateVersion48()
        {
            // Existing loops start with ad serving off.
            _dalc.Execute( "alter table CoreZoneLoops add column EnableAdServing bit not null default 0" );
            return true;
        }

        [DatabaseMigrationMethod( 49 )]
        private bool MigrateVersion49()
        {
            // CoreDynamicContent is created before the check below, so it exists whether or not
            // there is an older table to copy from.
            _dalc.Execute( @"
                create table CoreDynamicContent (
                    DynamicContentID        guid not null,
                    DesignID                guid not null,
                    DynamicContentTypeID    guid not null,
                    Link                    text null,
                    Properties              text null,
                    X                       int not null,
                    Y                       int not null,
                    Width                   int not null,
                    Height                  int not null,
                    BgColor                 varchar(16) not null,
                    FgColor                 varchar(16) not null,
                    BgFilled                bit not null,
                    FontFamily              varchar(50) not null,
                    FontSize                int not null,
                    Bold                    bit not null,
                    Italic                  bit not null,
                    HztlAlign               varchar(16) not null,
                    IsDynamicallyResized    bit not null default 0,
                    Locked                  bit not null default 0,
                    LockedBy                guid null,
                    primary key ( DynamicContentID )
                )" );

            // This copies only when the query reports the DesignExtensions DynamicContent table in
            // sqlite_master. The insert names its twenty columns, so any extra columns in the
            // source table are ignored.
            if ( _dalc.Query<int>( "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = 'Elnero_Splash_Player_DesignExtensions_DynamicContent';" ) > 0 )
            {
                _dalc.Execute( @"insert into CoreDynamicContent
                    select
                    DynamicContentID, DesignID, DynamicContentTypeID, Link, Properties,
                    X, Y, Width, Height, BgColor,
                    FgColor, BgFilled, FontFamily, FontSize, Bold,
                    Italic, HztlAlign, IsDynamicallyResized, Locked, LockedBy
                from Elnero_Splash_Player_DesignExtensions_DynamicContent; " );
                // The source table is dropped only after its rows are in CoreDynamicContent.
                _dalc.Execute( "drop table Elnero_Splash_Player_DesignExtensions_DynamicContent" );
            }

            return true;
        }

        [DatabaseMigrationMethod( 50 )]
        private bool MigrateVersion50()
        {
            // CoreDesignCondition is created unconditionally. IsLogicalOperatorAnd defaults to 1,
            // and every other condition field except LockedBy is NOT NULL.
            _dalc.Execute( @"
                create table CoreDesignCondition (
                    DesignConditionID           guid not null,
                    DesignID                    guid not null,
                    Link                        text not null,
                    Properties                  text not null,
                    DesignConditionOperatorID   guid not null,
                    Value                       text not null,
                    DynamicContentTypeID        guid not null,
                    IsLogicalOperatorAnd        bit not null default 1,
                    Locked                      bit not null default 0,
                    LockedBy                    guid null,
                    primary key ( DesignConditionID )
                )" );

            // Rows are copied only when the DesignExtensions DesignCondition table exists. They
            // must satisfy the NOT NULL columns above, or the insert fails.
            if ( _dalc.Query<int>( "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = 'Elnero_Splash_Player_DesignExtensions_DesignCondition';" ) > 0 )
            {
                _dalc.Execute( @"insert into CoreDesignCondition
                    select
                    DesignConditionID, DesignID, Link, Properties, DesignConditionOperatorID,
                    Value, DynamicContentTypeID, IsLogicalOperatorAnd, Locked, LockedBy
                from Elnero_Splash_Player_DesignExtensions_DesignCondition; " );
                // The source table is dropped only after the copy succeeds.
                _dalc.Execute( "drop table Elnero_Splash_Player_DesignExtensions_DesignCondition" );
            }

            return true;
        }

        [DatabaseMigrationMethod( 51 )]
        private bool MigrateVersion51()
        {
            // Each dynamic content item keeps one value row, keyed by DynamicContentID, with its
            // time in TimeUtc.
            _dalc.Execute( @"
                create table CoreDynamicContentValue (
                    DynamicContentID    guid not null,
                    Value               blob not null,
                    TimeUtc             long not null,
                    primary key ( DynamicContentID )
                )" );

            // The same pattern as steps 49 and 50: the rows move only if the source table exists.
            if ( _dalc.Query<int>( "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = 'Elnero_Splash_Player_DesignExtensions_DynamicContentValue';" ) > 0 )
            {
                _dalc.Execute( @"insert into CoreDynamicContentValue
                    select
                    DynamicContentID, Value, TimeUtc
                from Elnero_Splash_Player_DesignExtensions_DynamicContentValue; " );
                // The source table is dropped only after the copy succeeds.
                _dalc.Execute( "drop table Elnero_Splash_Player_DesignExtensions_DynamicContentValue" );
            }

            return true;
        }

        [DatabaseMigrationMethod( 52 )]
        private bool MigrateVersion52()
        {
            // Schedule items give each design start times in seconds, durations in minutes, and a
            // day-of-week value.
            _dalc.Execute( @"
                create table CoreDesignScheduleItem (
                    DesignScheduleItemID        guid not null,
                    DesignID                    guid not null,
                    StartTimeInSeconds          int not null,
                    DurationInMinutes           int not null,
                    DayOfTheWeek                int not null,
                    Locked                      bit not null default 0,
                    LockedBy                    guid null,
                    primary key ( DesignScheduleItemID )
                )" );

            // The copy runs only when the DesignExtensions DesignScheduleItem table is present.
            if ( _dalc.Query<int>( "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = 'Elnero_Splash_Player_DesignExtensions_DesignScheduleItem';" ) > 0 )
            {
                _dalc.Execute( @"insert into CoreDesignScheduleItem
                    select
                    DesignScheduleItemID, DesignID, StartTimeInSeconds,
                    DurationInMinutes, DayOfTheWeek, Locked, LockedBy
                from Elnero_Splash_Player_DesignExtensions_DesignScheduleItem; " );
                // The source table is dropped only after the copy succeeds.
                _dalc.Execute( "drop table Elnero_Splash_Player_DesignExtensions_DesignScheduleItem" );
            }

            return true;
        }

        [DatabaseMigrationMethod( 53 )]
        private bool MigrateVersion53()
        {
            // Emergency messages are keyed by EmergencyMessageID alone here. Step 67 widens the
            // key to include ZoneID.
            _dalc.Execute( @"
                create table CoreEmergencyMessage (
                    EmergencyMessageID      guid not null,
                    ZoneID                  guid not null,
                    OverrideLoop            bit not null,
                    OverrideLoopStartUTC    long not null,
                    OverrideLoopEndUTC      long not null,
                    AppendLoop              bit not null,
                    AppendLoopStartUTC      long not null,
                    AppendLoopEndUTC        long not null,
                    BundleID                guid not null,
                    SpotLength              int not null,
                    primary key ( EmergencyMessageID )
                )" );

            // Rows move from the EmergencyMessaging service table only when it exists, and are
            // copied by named columns.
            if ( _dalc.Query<int>( "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = 'Elnero_Splash_Player_EmergencyMessaging_EmergencyMessagingService_EmergencyMessages';" ) > 0 )
            {
                _dalc.Execute( @"insert into CoreEmergencyMessage
                    select
                    EmergencyMessageID, ZoneID, OverrideLoop,
                    OverrideLoopStartUTC, OverrideLoopEndUTC, AppendLoop, AppendLoopStartUTC,
                    AppendLoopEndUTC, BundleID, SpotLength
                from Elnero_Splash_Player_EmergencyMessaging_EmergencyMessagingService_EmergencyMessages; " );
                // The source table is dropped only after the copy succeeds.
                _dalc.Execute( "drop table Elnero_Splash_Player_EmergencyMessaging_EmergencyMessagingService_EmergencyMessages" );
            }

            return true;
        }

        [DatabaseMigrationMethod( 54 )]
        private bool MigrateVersion54()
        {
            // Nullable URL, so existing zones get NULL. Step 76 rebuilds CoreZoneLayout without
            // this column.
            _dalc.Execute( "alter table CoreZoneLayout add column AdServerCandidateCreativesUrl varchar null" );
            return true;
        }

        [DatabaseMigrationMethod( 55 )]
        private bool MigrateVersion55()
        {
            // Programmatic designs are keyed by MediaUrl, so each media URL has one row.
            _dalc.Execute(
                @"
                create table CoreProgrammaticDesigns (
                    MediaUrl                varchar not null,
                    FileUrn                 varchar not null,
                    AdServerHostName        varchar not null,
                    IsVpaid                 bit not null,
                    LastUpdate              datetime not null,
                    primary key ( MediaUrl )
                )" );

            return true;
        }

        [DatabaseMigrationMethod( 56 )]
        private bool MigrateVersion56()
        {
            // Existing zones get 0. This column is also omitted by step 76's rebuild.
            _dalc.Execute( "alter table CoreZoneLayout add column EnableAdServerVastCaching bit not null default 0" );
            return true;
        }

        [DatabaseMigrationMethod( 57 )]
        private bool MigrateVersion57()
        {
            // Operating times store a start in seconds, a duration in seconds, and an optional
            // days-of-week value.
            _dalc.Execute( @"
                create table CoreOperatingTimes (
                    OperatingTimeID  guid not null,
                    StartTimeS      int not null,
                    DurationS       int not null,
                    DaysOfWeek      int null,
                    primary key ( OperatingTimeID )
                )" );

            // The copy runs only when the OperatingHours service table exists.
            if ( _dalc.Query<int>( "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = 'Elnero_Splash_Player_OperatingHours_OperatingHoursService_OperatingTimes';" ) > 0 )
            {
                _dalc.Execute( @"insert into CoreOperatingTimes
                    select
                    OperatingTimeID, StartTimeS, DurationS, DaysOfWeek
                from Elnero_Splash_Player_OperatingHours_OperatingHoursService_OperatingTimes; " );
                // The source table is dropped only after the copy succeeds.
                _dalc.Execute( "drop table Elnero_Splash_Player_OperatingHours_OperatingHoursService_OperatingTimes" );
            }

            return true;
        }

        [DatabaseMigrationMethod( 58 )]
        private bool MigrateVersion58()
        {
            // The composite key allows at most one row per ChannelOrder within each ZoneLoopID.
            _dalc.Execute( @"
                create table CoreChannelSubLoops (
                    ZoneLoopID       guid not null,
                    ChannelOrder     int not null,
                    ChannelDurationS int not null,
                    ChannelID        guid not null,
                    primary key ( ZoneLoopID, ChannelOrder ),
                    foreign key ( ZoneLoopID ) references CoreZoneLoops ( ZoneLoopID )
                )" );
            return true;
        }

        [DatabaseMigrationMethod( 59 )]
        private bool MigrateVersion59()
        {
            // Nullable, so existing programmatic designs get NULL.
            _dalc.Execute( "alter table CoreProgrammaticDesigns add column Extensions varchar null" );
            return true;
        }

        [DatabaseMigrationMethod( 60 )]
        private bool MigrateVersion60()
        {
            // Existing designs get the false default.
            _dalc.Execute( "alter table CoreDesigns add column SkipSpotIfEmptyVast bool not null default false" );
            return true;
        }

        [DatabaseMigrationMethod( 61 )]
        private bool MigrateVersion61()
        {
            // These four AdServer columns fill existing zones with their defaults. Step 76
            // rebuilds CoreZoneLayout without them.
            _dalc.Execute( "alter table CoreZoneLayout add column AdServerVastCachingIntervalSeconds int not null default 30" );
            _dalc.Execute( "alter table CoreZoneLayout add column AdServerVastCachingCount int not null default 5" );
            _dalc.Execute( "alter table CoreZoneLayout add column AdServerCandidateCreativesIntervalSeconds int not null default 600" );
            _dalc.Execute( "alter table CoreZoneLayout add column AdServerVastCachingExpirationSeconds int not null default 1800" );
            return true;
        }

        [DatabaseMigrationMethod( 62 )]
        private bool MigrateVersion62()
        {
            // Nullable, so existing designs get NULL.
            _dalc.Execute( "alter table CoreDesigns add column Attributes varchar null;" );
            return true;
        }

        [DatabaseMigrationMethod( 63 )]
        private bool MigrateVersion63()
        {
            // Nullable, so existing zones get NULL. Step 76 keeps this column.
            _dalc.Execute( "alter table CoreZoneLayout add column Attributes varchar null;" );
            return true;
        }

        [DatabaseMigrationMethod( 64 )]
        private bool MigrateVersion64()
        {
            // Both columns default to 0 for existing loops.
            _dalc.Execute( "alter table CoreZoneLoops add column UseProgrammaticForUnsoldTime bit not null default 0;" );
            _dalc.Execute( "alter table CoreZoneLoops add column ReservedProgrammaticContentDurationInSeconds int not null default 0;" );
            return true;
        }

        [DatabaseMigrationMethod( 65 )]
        private bool MigrateVersion65()
        {
            // Existing spots get 0.
            _dalc.Execute( "alter table CoreZoneLoopSpots add column IsBumpableByProgrammatic bit not null default 0;" );
            return true;
        }

        [DatabaseMigrationMethod( 66 )]
        private bool MigrateVersion66()
        {
            // Nullable URL on zones, also left out of step 76's rebuild.
            _dalc.Execute( "alter table CoreZoneLayout add column AdServerVastUrl varchar null" );
            return true;
        }

        [DatabaseMigrationMethod( 67 )]
        private bool MigrateVersion67()
        {
            // The name is held once so every statement below targets the same table.
            var tableName = "CoreEmergencyMessage";
            // These are the ten columns from step 53 in the same order, with the key widened to
            // (EmergencyMessageID, ZoneID).
            var columns = @"(
                    EmergencyMessageID      guid not null,
                    ZoneID                  guid not null,
                    OverrideLoop            bit not null,
                    OverrideLoopStartUTC    long not null,
                    OverrideLoopEndUTC      long not null,
                    AppendLoop              bit not null,
                    AppendLoopStartUTC      long not null,
                    AppendLoopEndUTC        long not null,
                    BundleID                guid not null,
                    SpotLength              int not null,
                    primary key (EmergencyMessageID, ZoneID)
                )";

            // Concatenation gives "create table TmpCoreEmergencyMessage(" followed by the column
            // list, so the staging table has the same shape and key.
            _dalc.Execute( "create table Tmp" + tableName + columns );
            // select * copies by position, which relies on the table still having exactly the ten
            // columns it was given in step 53.
            _dalc.Execute( "insert into Tmp" + tableName + " select * from " + tableName + ";" );

            _dalc.Execute( "drop table " + tableName + ";" );
            // The table is recreated with the new key. Old rows were unique on EmergencyMessageID
            // alone, so none can clash on the pair.
            _dalc.Execute( "create table " + tableName + columns );

            _dalc.Execute( "insert into " + tableName + " select * from Tmp" + tableName + ";" );

            // The staging table is removed after the copy back.
            _dalc.Execute( "drop table Tmp" + tableName + ";" );

            return true;
        }

        [DatabaseMigrationMethod( 68 )]
        private bool MigrateVersion68()
        {
            DateTime lastCheckinUtc;
            // Reads LastCheckinUtc from CorePlayer; SQLite matches column names without regard to
            // case. The value is parsed as a DateTime, and a null or unparsable value makes
            // TryParse return false.
            var lastCheckinUtcString = _dalc.Query<string>( "select LastCheckinUtc from CorePlayer;" );
            if ( DateTime.TryParse( lastCheckinUtcString, out lastCheckinUtc ) )
            {
                // The converted time is added as an unquoted number, with one metadata row per
                // CorePlayer row. Because Property is CoreMetadata's primary key, this insert
                // works only while CorePlayer holds a single row.
                _dalc.Execute( "insert into CoreMetadata (Property, Value) select " +
                               "'NetworkManager.LastCheckinUtcTime', " + DateTimeUtil.ToTimeT( lastCheckinUtc ) + " from CorePlayer;" );
            }
            // The rebuild below runs whether or not the time was parsed, so an unparsable value is
            // dropped without being saved in CoreMetadata.
            _dalc.Execute( "alter table CorePlayer RENAME TO CorePlayerTemp;" );
            // The player table is recreated without LastCheckInUtc, which removes that column.
            _dalc.Execute( @"
                create table CorePlayer (
                    PlayerID            guid not null,
                    HardwareKey         char(32) not null,
                    PrimaryMacAddress   char(17) not null,
                    primary key ( PlayerID )
                );" );

            // Only the three kept columns are copied.
            _dalc.Execute( @"insert into CorePlayer
                    select PlayerID, HardwareKey, PrimaryMacAddress from CorePlayerTemp; " );
            _dalc.Execute( "drop table CorePlayerTemp" );

            return true;
        }

        [DatabaseMigrationMethod( 69 )]
        private bool MigrateVersion69()
        {
            // Scheduled takeovers are keyed by (TakeOverID, ZoneID, StartUTC), so one takeover can
            // hold several start times per zone.
            _dalc.Execute( @"
                create table CoreTakeOverScheduled (
                    TakeOverID      guid not null,
                    ZoneID                  guid not null,
                    IsOverrideLoop            bit not null,
                    StartUTC    long not null,
                    EndUTC      long not null,               
                    BundleID                guid not null,
                    SpotLength              int not null,
                    primary key (TakeOverID, ZoneID, StartUTC)

                );" );
            // Takeovers are indexed by zone and bundle together.
            _dalc.Execute( "create index IX_CoreTakeOver_BundleInfo on CoreTakeOverScheduled (ZoneID ,BundleID );" );
            return true;
        }

        [DatabaseMigrationMethod( 70 )]
        private bool MigrateVersion70()
        {
            // Nullable, so existing play log rows get NULL.
            _dalc.Execute( "alter table CorePlayLog add column TakeOverID guid null;" );
            return true;
        }

        [DatabaseMigrationMethod( 71 )]
        private bool MigrateVersion71()
        {
            // Event takeovers add TriggerCode and Duration, and use the same composite key as the
            // scheduled table.
            _dalc.Execute( @"
                create table CoreTakeOverEvent (
                    TakeOverID      guid not null,
                    ZoneID                  guid not null,                    
                    StartUTC    long not null,
                    EndUTC      long not null,               
                    BundleID                guid not null,
                    SpotLength              int not null,
                    TriggerCode      string not null,
                    Duration      int not null,
                    primary key (TakeOverID, ZoneID, StartUTC)

                );" );
            // An index on zone and bundle, matching the one on the scheduled table.
            _dalc.Execute( "create index IX_CoreTakeOverEvent_BundleInfo on CoreTakeOverEvent (ZoneID ,BundleID );" );
            return true;
        }

        [DatabaseMigrationMethod( 72 )]
        private bool MigrateVersion72()
        {
            // The table is dropped without copying anything, so every existing forward-and-store
            // row and its FTP index are discarded.
            _dalc.Execute( "drop table CoreForwardAndStoreFiles" );
            // The new table adds FTPUsername, FTPPassword and IsDownloaded. The columns from step
            // 46 are now NOT NULL without defaults, so every insert must supply them.
            _dalc.Execute( @"
                create table CoreForwardAndStoreFiles (
                    FileID guid not null,
                    FTPServer varchar not null,
                    FTPUsername varchar not null,
                    FTPPassword varchar not null,
                    FTPDirectory varchar not null,
                    FileName varchar not null,
                    LocalFolder varchar not null,
                    Checksum varchar not null,
                    LastModifiedOnUtc datetime not null,
                    DurationInMs int not null,
                    Width int not null,
                    Height int not null,
                    GetFileInfo bit not null,
                    IsDownloaded bit not null,
                    primary key ( FileID )
                );" );
            // Recreated because dropping the table removed the index of the same name.
            _dalc.Execute(
                @"create index IX_CoreForwardAndStoreFiles_FTPInfo on CoreForwardAndStoreFiles ( FTPServer, FTPDirectory );" );
            return true;
        }

        [DatabaseMigrationMethod( 73 )]
        private bool MigrateVersion73()
        {
            // Existing designs get 0.
            _dalc.Execute( "alter table CoreDesigns add column MustRespectAspectRatio bit not null default 0;" );
            return true;
        }

        [DatabaseMigrationMethod( 74 )]
        private bool MigrateVersion74()
        {
            // Added as nullable. The update below then sets it only on designs that use external
            // files in either way.
            _dalc.Execute( "alter table CoreDesigns add column ExternalAdditionalFilesProtocol varchar null;" );

            // only ftp supported at this time
            _dalc.Execute( "update CoreDesigns set ExternalAdditionalFilesProtocol = 'Ftp' " +
                           "where EnableExternalAdditionalFiles = 1 or PlayExternalFileAsDesign = 1;" );

            // Every existing forward-and-store row gets 'Ftp'; rows inserted later stay NULL
            // unless they set it.
            _dalc.Execute( "alter table CoreForwardAndStoreFiles add column Protocol varchar null;" );
            _dalc.Execute( "update CoreForwardAndStoreFiles set Protocol = 'Ftp';" );

            return true;
        }

        [DatabaseMigrationMethod( 75 )]
        private bool MigrateVersion75()
        {
            // Both bonus play limits default to 0 for existing loops.
            _dalc.Execute( "alter table CoreZoneLoops add column BookedContentBonusPlaysMaxPercentage int not null default 0;" );
            _dalc.Execute( "alter table CoreZoneLoops add column BookedContentBonusPlaysMaxRepetition int not null default 0;" );
            return true;
        }

        [DatabaseMigrationMethod( 76 )]
        private bool MigrateVersion76()
        {
            // The rename keeps the old rows and the IX_CoreZoneLayout_CoreFaceLayout index under
            // TmpZoneLayout until the drop below.
            _dalc.Execute( "alter table CoreZoneLayout rename to TmpZoneLayout" );
            // The new table lists only the columns carried over. SynchronizationMasterID and the
            // AdServer columns from steps 54, 56, 61 and 66 are omitted, so their values are
            // dropped.
            _dalc.Execute( @"
                create table CoreZoneLayout (
                    ZoneID  guid not null,
                    FaceID  guid not null,
                    Height  int not null,
                    Width   int not null,
                    X       int not null,
                    Y       int not null,
                    EnableSynchronization bit not null default 0,
                    EnableTransitions bit not null default 0,
                    TransitionDurationMs int not null default 0,
                    SynchronizationGroupName nvarchar(64) null,
                    FrameSynchPortRangeStart int not null default 16000,
                    TransitionModeIDsStringified nvarchar null,
                    TransitionEasingModeID guid not null default 'E6BFBBA6-3FB4-4234-8D4A-7F377466F0CA',
                    AlternateX int null,
                    AlternateY int null,
                    AlternateWidth int null,
                    AlternateHeight int null,
                    EnableClockSynchronization bit not null default 0,
                    CanPlayFullscreenContent bit not null default 0,
                    Attributes varchar null,
                    primary key ( ZoneID ),
                    foreign key ( FaceID ) references CoreFaceLayout ( FaceID )
            )" );
            // The copy names its columns, so omitted columns in TmpZoneLayout are ignored.
            _dalc.Execute( @"insert into CoreZoneLayout
                    select
                    ZoneID, FaceID, Height, Width, X, Y,
                    EnableSynchronization, EnableTransitions, TransitionDurationMs, SynchronizationGroupName,
                    FrameSynchPortRangeStart, TransitionModeIDsStringified, TransitionEasingModeID, AlternateX, AlternateY,
                    AlternateWidth, AlternateHeight, EnableClockSynchronization, CanPlayFullscreenContent, Attributes
                from TmpZoneLayout; " );
            // Dropping TmpZoneLayout also removes the index it kept from the rename.
            _dalc.Execute( "drop table TmpZoneLayout" );
            // Created after the drop, because before it the index name would still belong to
            // TmpZoneLayout.
            _dalc.Execute( "create index IX_CoreZoneLayout_CoreFaceLayout on CoreZoneLayout ( FaceID );" );
            return true;
        }

        [DatabaseMigrationMethod( 77 )]
        private bool MigrateVersion77()
        {
            // Nullable with a default, so existing loops get 300.
            _dalc.Execute( "alter table CoreZoneLoops add column MaxSpotLength int default 300" );
            return true;
        }

        [DatabaseMigrationMethod( 78 )]
        private bool MigrateVersion78()
        {
            // Ad server configurations are keyed by Name and include a Priority value and an
            // optional ApiKey.
            _dalc.Execute( @"
                create table AdServerConfigurations (
                    Name nvarchar(255) not null,
                    AdRequestUrl nvarchar(2000) not null,
                    CreativePreCachingUrl nvarchar(2000) not null,
                    Priority int not null,
                    ApiKey nvarchar(2000) null,
                    primary key ( Name )
            )" );
            return true;
        }

        [DatabaseMigrationMethod( 79 )]
        private bool MigrateVersion79()
        {
            // Each ad server keeps one last caching time per zone, under the composite key.
            _dalc.Execute( @"
                create table LastAdServerCallForZone (
                    AdServerName nvarchar(255) not null,
                    ZoneID guid not null,
                    LastCreativeCachingUtcEpoch long not null,
                    primary key ( AdServerName, ZoneID )
            )" );

            return true;
        }

        [DatabaseMigrationMethod( 80 )]
        private bool MigrateVersion80()
        {
            // Each zip file's entries are keyed by (FileID, URN), with a checksum per entry.
            _dalc.Execute( @"
                    create table CoreZipFileContent (
                        FileID  guid not null,
                        URN varchar not null,
                        Checksum varchar not null,
                        primary key (FileID, URN)
                                               
                );" );
            return true;
        }
        /// <summary>
        /// Forces the 'NetworkService.UseCurl' entry in the 'TorroRen.Network' configuration JSON
        /// to "false". The step returns true without writing anything when CoreTasks already
        /// mentions that key, when the configuration row is empty or missing, or when the JSON has
        /// no such key.
        /// </summary>
        [DatabaseMigrationMethod( 81 )]
        private bool MigrateVersion81()
        {

            // Process is already migrated
            if ( _dalc.Query<int>( "select COUNT(*) from CoreTasks WHERE Parameters like '%NetworkService.UseCurl%' " ) > 0 )
            {
                // A CoreTasks row whose Parameters contain the key counts as already migrated, so
                // the configuration is left untouched.
                return true;
            }

            // get the json configuration
            var jsonDic = _dalc.Query<string>( "select Value from CoreConfiguration WHERE Key = 'TorroRen.Network'" );

            // skip migration if no key exists
            if ( string.IsNullOrEmpty( jsonDic ) )
            {
                // A null or empty configuration value leaves nothing to change.
                return true;
            }
            var result = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>( jsonDic ); // Don't care about re-serializing a Dictionary from SQL

            // skip migration if no key exists
            if ( !result.ContainsKey( "NetworkService.UseCurl" ) )
            {
                // Only an existing key is overwritten; the key is never added.
                return true;
            }

            // Change the value true by false
            result["NetworkService.UseCurl"] = "false";
            // The dictionary is serialized back to JSON with the single value changed.
            var strresult = Newtonsoft.Json.JsonConvert.SerializeObject( result );

            // Single quotes are doubled so the JSON can sit inside the SQL string literal. 'insert
            // or replace' overwrites the row keyed 'TorroRen.Network'.
            _dalc.Execute( "insert or replace into CoreConfiguration( Key, Value ) values ( 'TorroRen.Network', '" + strresult.Replace( "'", "''" ) + "')" );

            return true;
        }

        [DatabaseMigrationMethod( 82 )]
        private bool MigrateVersion82()
        {
            // The flag row starts at 'false'. 'Insert or replace' overwrites any existing row for
            // that property.
            _dalc.Execute( @"INSERT OR REPLACE INTO CoreMetadata (Property, Value) 
                            VALUES ('CoreConfiguration.WasThereAManualUpdatePerformed', 'false');
                 " );
            // 'If not exists' lets this run even when TriggerSettings is already present. A row's
            // Enable defaults to 1.
            _dalc.Execute( @"CREATE TABLE if not exists TriggerSettings
            (
                Name   varchar primary key,
                Enable bit not null default 1
            );" );

            // The tracker is switched on here, and EnableCoreConfigurationUpdateTrigger sets it to
            // 1 again after every completed Migrate.
            _dalc.Execute( @"INSERT OR REPLACE INTO TriggerSettings (Name, Enable) 
                            VALUES ('CoreConfigurationUpdateTrigger', 1);" );

            // After any UPDATE on CoreConfiguration, while the setting's Enable is 1, the trigger
            // marks the flag 'true'. The flag row is inserted as 'false' before the trigger
            // exists, so this step itself does not set it.
            _dalc.Execute( @"CREATE TRIGGER IF NOT EXISTS CoreConfigurationUpdateTracker
                            AFTER UPDATE
                            ON CoreConfiguration
                            WHEN  1 = (SELECT Enable FROM TriggerSettings WHERE Name = 'CoreConfigurationUpdateTrigger')
                            BEGIN
                            UPDATE CoreMetadata
                                SET Value='true'
                                WHERE Property = 'CoreConfiguration.WasThereAManualUpdatePerformed';
                            END;" );
            return true;
        }

        [DatabaseMigrationMethod( 83 )]
        private bool MigrateVersion83()
        {
            // The rename keeps the current rows in TmpCoreEmergencyMessage while the table is
            // rebuilt with the new column.
            _dalc.Execute( "alter table CoreEmergencyMessage rename to TmpCoreEmergencyMessage" );

            // The same columns and key as step 67, plus Saturation, which is a NOT NULL float.
            _dalc.Execute( @"
                create table CoreEmergencyMessage (
                    EmergencyMessageID      guid not null,
                    ZoneID                  guid not null,
                    OverrideLoop            bit not null,
                    OverrideLoopStartUTC    long not null,
                    OverrideLoopEndUTC      long not null,
                    AppendLoop              bit not null,
                    AppendLoopStartUTC      long not null,
                    AppendLoopEndUTC        long not null,
                    BundleID                guid not null,
                    SpotLength              int not null,
                    Saturation              float not null,
                    primary key (EmergencyMessageID, ZoneID)
            )" );

            // The literal 1 fills Saturation for every copied message, which satisfies its NOT
            // NULL rule.
            _dalc.Execute( @"insert into CoreEmergencyMessage
                    select
                    EmergencyMessageID, ZoneID, OverrideLoop,
                    OverrideLoopStartUTC, OverrideLoopEndUTC, AppendLoop, AppendLoopStartUTC,
                    AppendLoopEndUTC, BundleID, SpotLength, 1
                from TmpCoreEmergencyMessage; " );
            // The source table is removed only after the copy.
            _dalc.Execute( "drop table TmpCoreEmergencyMessage" );

            return true;
        }

        private void RunCurrentPatchVersions()
        {
        }


        /// <summary>
        /// Returns every value in PatchDbVersions as a double, or an empty list when that table
        /// does not exist. Migrate stores the result for steps 33 and 44.
        /// </summary>
        private List<double> GetPatchVersions()
        {
            // Checking first lets databases without the patch table skip the query entirely.
            bool hasPatches = _dalc.TableExists( "PatchDbVersions" );
            var listPatches = new List<double>();

            if ( hasPatches )
            {
                string patchQuery = "SELECT version FROM PatchDbVersions;";

                // patching tables
                using ( IDbCommand cmd = _dalc.CreateCommand() )
                {
                    cmd.CommandText = patchQuery;
                    cmd.CommandType = CommandType.Text;
                    // The reader is opened from a command built on BaseDalc, and both are disposed
                    // by their using blocks.
                    using ( IDataReader reader = cmd.ExecuteReader() )
                    {
                        while ( reader.Read() )
                        {
                            // GetDouble reads the first column as a double, so the values must be
                            // numeric for this call to succeed. Steps 33 and 44 compare them by
                            // exact equality.
                            listPatches.Add( reader.GetDouble( 0 ) );
                        }

                        reader.Close();
                    }
                }
            }

            // Empty, never null, when there are no patches, so List.Contains in the steps can be
            // called without a null check.
            return listPatches;

        }

        /// <summary>
        /// Marks a migration step with its target schema version. Migrate reads Version by
        /// reflection to order the steps, and a step must exist for every number from 1 up to the
        /// highest one used.
        /// </summary>
        private sealed class DatabaseMigrationMethodAttribute : Attribute
        {
            public DatabaseMigrationMethodAttribute( int version )
            {
                Version = version;
            }

            public int Version { get; private set; }
        }

        /// <summary>
        /// Thrown when the stored version is above every step, when a step returns false, and when
        /// base schema creation fails; that last case keeps the cause as InnerException.
        /// </summary>
        public class DatabaseMigrationException : Exception
        {
            public DatabaseMigrationException()
            {
            }

            public DatabaseMigrationException( string message )
                : base( message )
            {
            }

            public DatabaseMigrationException( string message, Exception innerException )
                : base( message, innerException )
            {
            }
        }
    }
}
