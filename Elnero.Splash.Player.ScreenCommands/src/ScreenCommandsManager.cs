/*
 * Stores serial-port (RS232) configurations and their commands in two local tables and rebuilds
 * them as ScreenRS232CommandConfiguration objects. Initialise creates both tables through a
 * numbered schema migration. UpdateCommandsAndConfiguration replaces the whole contents of both
 * tables inside one transaction, and LoadCommandConfigurations reads each configuration back with
 * the commands that share its FaceID. Both data methods hold instanceLock around the single dalc
 * the instance owns, which Dispose releases. Two nested data objects carry each table's SQL, row
 * reader and parameter builders, and the manager hands these to the dalc.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TorroRen.Common;
using Elnero.Playback.Client.Shared;
using Elnero.Playback.Client.Shared.DataAccess;
using Elnero.Playback.Client.Shared.Extensions;
using Elnero.Playback.Client.Shared.Logging;
using TorroRen.ServiceStack;

namespace Elnero.Splash.Player.ScreenCommands {
    /// <summary>
    /// Owns one dalc for its whole lifetime, so callers should dispose it to release that
    /// connection object.
    /// </summary>
    class ScreenCommandsManager : IDisposable {
        /// <summary>
        /// Set once the dispose logic has run, so later calls to Dispose return at once instead of
        /// disposing the dalc a second time.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Created once in the constructor and shared by every query, update and migration this
        /// instance runs.
        /// </summary>
        private readonly IDalc dalc;

        /// <summary>
        /// Serialises the replace and load paths on this instance, so a load never sees the tables
        /// between the deletes and the inserts.
        /// </summary>
        private readonly object instanceLock = new object();

        public ScreenCommandsManager() {
            dalc = ServiceManager.DatabaseService.CreateDalc();
        }

        /// <summary>
        /// The standard dispose pattern: disposing is true from Dispose() and false from the
        /// finalizer.
        /// </summary>
        protected virtual void Dispose( bool disposing ) {
            if ( disposed ) {
                return;
            }

            // The dalc is a managed object, so it is disposed only on the explicit Dispose path
            // and not from the finalizer.
            if ( disposing ) {
                dalc.Dispose();
            }

            disposed = true;
        }

        public void Dispose() {
            Dispose( true );
            // The dalc is already released, so the finalizer is not needed for this object.
            GC.SuppressFinalize( this );
        }

        ~ScreenCommandsManager() {
            Dispose( false );
        }

        /// <summary>
        /// Replaces everything stored with the given list. Passing an empty list commits a
        /// transaction that leaves both tables empty. A null list makes Any throw inside the try,
        /// so the transaction is rolled back and the exception reaches the caller.
        /// </summary>
        public void UpdateCommandsAndConfiguration( IList<ScreenRS232CommandConfiguration> newCommandConfigurations ) {
            lock ( instanceLock ) {
                // Both deletes and all inserts share this transaction, so a failure part-way
                // leaves the previous rows in place.
                var transaction = dalc.StartTransaction();

                try {
                    // Commands are cleared before their configurations, so no command row is left
                    // without its configuration while the transaction is open.
                    dalc.Execute( transaction, "delete from RS232Commands" );
                    dalc.Execute( transaction, "delete from RS232CommandConfigurations" );

                    // Update is skipped when the list is empty. If two configurations share a
                    // FaceID, the insert-or-replace keeps the later one, because FaceID is the
                    // table's primary key.
                    if ( newCommandConfigurations.Any()) {
                        dalc.Update( transaction,
                            RS232ConfigurationDataObject.UpdateSql,
                            newCommandConfigurations.Select( config =>
                                new RS232ConfigurationDataObject {
                                    FaceID = config.FaceID,
                                    BaudRate = config.BaudRate,
                                    BitsPerByte = config.BitsPerByte,
                                    Handshake = config.Handshake,
                                    IsBigEndian = config.IsBigEndian,
                                    NbStopBits = config.NbStopBits,
                                    Parity = config.Parity,
                                    PortName = config.PortName,
                                }
                            ),
                            RS232ConfigurationDataObject.GenerateUpdateParameters,
                            RS232ConfigurationDataObject.FillUpdateParameters );

                        // Commands are flattened across all configurations, and each row takes the
                        // FaceID of the configuration that owns it. For example, configurations A
                        // with three commands and B with none produce three rows, all carrying A's
                        // FaceID. A repeated (RS232CommandID, FaceID) pair keeps the last row.
                        if ( newCommandConfigurations.SelectMany( c => c.Commands ).Any() ) {
                            dalc.Update( transaction,
                                RS232CommandDataObject.UpdateSql,
                                newCommandConfigurations.SelectMany( config => config.Commands,
                                    ( config, command ) => new RS232CommandDataObject {
                                        RS232CommandID = command.RS232CommandID,
                                        FaceID = config.FaceID,
                                        HexCommand = command.HexCommand,
                                        Interval = command.Interval,
                                        TriggerTypeID = command.TriggerTypeID,
                                        ExpectedResponse = command.ExpectedResponse,
                                        CommandIfNotExpectedResponse = command.CommandIfNotExpectedResponse,
                                        WriteTimeOut = command.WriteTimeOut,
                                        ReadTimeOut = command.ReadTimeOut,
                                        Name = command.Name,
                                    }
                                ),
                                RS232CommandDataObject.GenerateUpdateParameters,
                                RS232CommandDataObject.FillUpdateParameters );
                        }
                    }

                    // The commit is reached only if every delete and insert succeeded.
                    dalc.CommitTransaction( transaction );
                }
                catch {
                    // Rolls back and rethrows with throw;, which keeps the original exception and
                    // its stack trace. The lock is still released as the exception leaves the lock
                    // block.
                    dalc.RollbackTransaction( transaction );
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns a new list, which is empty when no configuration rows exist. For each
        /// configuration row the command query runs again and is filtered in memory by FaceID. For
        /// example, two configurations and five command rows cause two command queries, and each
        /// configuration keeps only its own matches. Command rows whose FaceID has no configuration
        /// are not returned. Both ToList calls run inside the lock, so every query finishes before
        /// the lock is released.
        /// </summary>
        public List<ScreenRS232CommandConfiguration> LoadCommandConfigurations() {
            lock ( instanceLock ) {
                return dalc.Query( RS232ConfigurationDataObject.SelectSql, RS232ConfigurationDataObject.Read ).Select(
                    fcc => new ScreenRS232CommandConfiguration( fcc.FaceID, fcc.BaudRate, fcc.PortName, fcc.Parity, fcc.BitsPerByte, fcc.Handshake, fcc.NbStopBits, fcc.IsBigEndian, 
                    dalc.Query( RS232CommandDataObject.SelectSql, RS232CommandDataObject.Read )
                        .Where( c => c.FaceID == fcc.FaceID ).Select( c =>
                        new RS232Command {
                            RS232CommandID = c.RS232CommandID,
                            TriggerTypeID = c.TriggerTypeID,
                            Interval = c.Interval,
                            HexCommand = c.HexCommand,
                            ExpectedResponse = c.ExpectedResponse,
                            CommandIfNotExpectedResponse = c.CommandIfNotExpectedResponse,
                            WriteTimeOut = c.WriteTimeOut,
                            ReadTimeOut = c.ReadTimeOut,
                            Name = c.Name
                        } ).ToList() ) ).ToList();
            }
        }

        /// <summary>
        /// The service name goes to the migration, and Migrate runs the numbered steps against this
        /// instance's dalc. The tables it creates are the ones both data methods read and write.
        /// </summary>
        public void Initialise( string serviceName ) {
            var schemaMigration = new Extension.SchemaMigration( serviceName );

            // Step 0 creates the configuration table, keyed by FaceID, which is one row per face.
            schemaMigration.Commands.Add( 0, @"
                    create table RS232CommandConfigurations (
                        FaceID guid not null,
                        BaudRate int not null,
                        PortName varchar not null,
                        Parity guid not null,
                        BitsPerByte int not null,
                        Handshake guid not null,
                        NbStopBits guid not null,
                        IsBigEndian bit not null,
                        primary key (faceID)
                    );
                    " );

            // Step 1 creates the command table. Its composite key allows the same RS232CommandID
            // under different faces, and the nullable columns match the int? and string fields of
            // the command data object.
            schemaMigration.Commands.Add( 1, @"
                    create table RS232Commands (
                        RS232CommandID guid not null,
                        FaceID guid not null,
                        Name varchar not null,
                        TriggerTypeID guid not null,
                        Interval int null,
                        HexCommand varchar not null,
                        ExpectedResponse varchar null,
                        CommandIfNotExpectedResponse varchar null,
                        WriteTimeOut int null,
                        ReadTimeOut int null,
                        primary key (RS232CommandID, FaceID)
                    );
                    " );

            // Both steps are passed with their numbers, so Migrate receives them in a known order.
            Extension.SchemaMigrator.Migrate( dalc, schemaMigration );
        }

        /// <summary>
        /// One row of RS232CommandConfigurations. The static members supply everything the dalc
        /// needs to select, read and insert such rows.
        /// </summary>
        private class RS232ConfigurationDataObject : BaseDataObject {
            /// <summary>
            /// Maps each column name to its position in a selected row. Read looks up every field
            /// by name in this map, so the map must contain all eight names.
            /// </summary>
            private static Dictionary<string, int> selectColumnCache = new Dictionary<string, int>();
            /// <summary>
            /// Column names handed to PopulateSelectCache for building the select statement and the
            /// position map.
            /// </summary>
            private static readonly string[] columns = {"FaceID", "BaudRate", "PortName", "Parity", "BitsPerByte", "Handshake", "NbStopBits", "IsBigEndian"};
            public static string SelectSql;
            private static string tableName = "RS232CommandConfigurations";
            /// <summary>
            /// Insert-or-replace keyed by FaceID. Every @ name here must match a parameter built in
            /// GenerateUpdateParameters.
            /// </summary>
            public static string UpdateSql =
                @"insert or replace into RS232CommandConfigurations (
                                                    FaceID,BaudRate,PortName,Parity,BitsPerByte,Handshake,NbStopBits,IsBigEndian ) values ( 
                                                    @FaceID,@BaudRate,@PortName,@Parity,@BitsPerByte,@Handshake,@NbStopBits,@IsBigEndian )";

            /// <summary>
            /// Copies the row into an array sized by the cache and picks each value by the position
            /// recorded for its column name, so the field order of the row does not have to match
            /// this code.
            /// </summary>
            public static readonly Func<IDataRecord, RS232ConfigurationDataObject> Read = record => {
                var values = new object[selectColumnCache.Count];
                record.GetValues( values );
                return new RS232ConfigurationDataObject {
                    FaceID = values.GetValue<Guid>( selectColumnCache[ "FaceID" ] ),
                    BaudRate = values.GetValue<int>( selectColumnCache[ "BaudRate" ] ),
                    PortName = values.GetValue<string>( selectColumnCache[ "PortName" ] ),
                    Parity = values.GetValue<Guid>( selectColumnCache[ "Parity" ] ),
                    BitsPerByte = values.GetValue<int>( selectColumnCache[ "BitsPerByte" ] ),
                    Handshake = values.GetValue<Guid>( selectColumnCache[ "Handshake" ] ),
                    NbStopBits = values.GetValue<Guid>( selectColumnCache[ "NbStopBits" ] ),
                    IsBigEndian = values.GetValue<bool>( selectColumnCache[ "IsBigEndian" ] )
                };
            };

            public Guid FaceID { get; set; }
            public int BaudRate { get; set; }
            public string PortName { get; set; }
            public Guid Parity { get; set; }
            public int BitsPerByte { get; set; }
            public Guid Handshake { get; set; }
            public Guid NbStopBits { get; set; }
            public bool IsBigEndian { get; set; }

            /// <summary>
            /// Builds one typed input parameter per placeholder in UpdateSql. The values are left
            /// for FillUpdateParameters to set.
            /// </summary>
            public static readonly Func<RS232ConfigurationDataObject, IDalc, IEnumerable<IDbDataParameter>>
                GenerateUpdateParameters = ( instance, dalc ) => {
                    var parameters = new List<IDbDataParameter> {
                        dalc.CreateInParameter( "@FaceID", DbType.Guid ),
                        dalc.CreateInParameter( "@BaudRate", DbType.Int32 ),
                        dalc.CreateInParameter( "@PortName", DbType.String ),
                        dalc.CreateInParameter( "@Parity", DbType.Guid ),
                        dalc.CreateInParameter( "@BitsPerByte", DbType.Int32 ),
                        dalc.CreateInParameter( "@Handshake", DbType.Guid ),
                        dalc.CreateInParameter( "@NbStopBits", DbType.Guid ),
                        dalc.CreateInParameter( "@IsBigEndian", DbType.Boolean )
                    };

                    return parameters;
                };

            /// <summary>
            /// Copies one object's values into the parameter list by name. First throws
            /// InvalidOperationException if a name is missing from the list.
            /// </summary>
            public static readonly Action<RS232ConfigurationDataObject, IList<IDbDataParameter>> FillUpdateParameters =
                ( instance, parameters ) => {
                    parameters.First( p => p.ParameterName == "@FaceID" ).Value = instance.FaceID;
                    parameters.First( p => p.ParameterName == "@BaudRate" ).Value = instance.BaudRate;
                    parameters.First( p => p.ParameterName == "@PortName" ).Value = instance.PortName;
                    parameters.First( p => p.ParameterName == "@Parity" ).Value = instance.Parity;
                    parameters.First( p => p.ParameterName == "@BitsPerByte" ).Value = instance.BitsPerByte;
                    parameters.First( p => p.ParameterName == "@Handshake" ).Value = instance.Handshake;
                    parameters.First( p => p.ParameterName == "@NbStopBits" ).Value = instance.NbStopBits;
                    parameters.First( p => p.ParameterName == "@IsBigEndian" ).Value = instance.IsBigEndian;
                };

            /// <summary>
            /// A static constructor runs before any static member is used. SelectSql is not
            /// assigned anywhere else in this class, and it and the cache are passed by ref, so
            /// Read and the select in LoadCommandConfigurations depend on this running first.
            /// </summary>
            static RS232ConfigurationDataObject() {
                PopulateSelectCache( columns, tableName, ref selectColumnCache, ref SelectSql );
            }
        }

        /// <summary>
        /// One row of RS232Commands, with the same pattern of select cache, reader and parameter
        /// builders as the configuration object.
        /// </summary>
        private class RS232CommandDataObject : BaseDataObject {
            private static Dictionary<string, int> selectColumnCache = new Dictionary<string, int>();
            /// <summary>
            /// The timeout entries are spelled WriteTimeout and ReadTimeout, which are the keys
            /// Read uses to look up their positions.
            /// </summary>
            private static string[] columns = {
                "RS232CommandID",
                "FaceID",
                "TriggerTypeID",
                "Interval",
                "HexCommand",
                "ExpectedResponse",
                "CommandIfNotExpectedResponse",
                "WriteTimeout",
                "ReadTimeout",
                "Name"
            };

            private static string tableName = "RS232Commands";
            public static string SelectSql;
            /// <summary>
            /// Insert-or-replace keyed by (RS232CommandID, FaceID). The placeholder spellings are
            /// what FillUpdateParameters and GenerateUpdateParameters search for by name.
            /// </summary>
            public static string UpdateSql =
                @"insert or replace into RS232Commands (
                                                   RS232CommandID, FaceID, TriggerTypeID, Interval, HexCommand, ExpectedResponse, 
                                                   CommandIfNotExpectedResponse, WriteTimeout, ReadTimeout, Name ) values ( 
                                                   @RS232CommandID, @FaceID, @TriggerTypeID, @Interval, @HexCommand, @ExpectedResponse, 
                                                   @CommandIfNotExpectedResponse, @WriteTimeout, @ReadTimeout, @Name )";

            /// <summary>
            /// Interval and both timeouts are read as int?, matching their nullable columns.
            /// HexCommand and Name are read as strings.
            /// </summary>
            public static readonly Func<IDataRecord, RS232CommandDataObject> Read = record => {
                var values = new object[ selectColumnCache.Count ];
                record.GetValues( values );
                return new RS232CommandDataObject {
                    RS232CommandID = values.GetValue<Guid>( selectColumnCache[ "RS232CommandID" ] ),
                    FaceID = values.GetValue<Guid>( selectColumnCache[ "FaceID" ] ),
                    TriggerTypeID = values.GetValue<Guid>( selectColumnCache[ "TriggerTypeID" ] ),
                    Interval = values.GetValue<int?>( selectColumnCache[ "Interval" ] ),
                    HexCommand = values.GetValue<string>( selectColumnCache[ "HexCommand" ] ),
                    ExpectedResponse = values.GetValue<string>( selectColumnCache[ "ExpectedResponse" ] ),
                    CommandIfNotExpectedResponse =
                        values.GetValue<string>( selectColumnCache[ "CommandIfNotExpectedResponse" ] ),
                    WriteTimeOut = values.GetValue<int?>( selectColumnCache[ "WriteTimeout" ] ),
                    ReadTimeOut = values.GetValue<int?>( selectColumnCache[ "ReadTimeout" ] ),
                    Name = values.GetValue<string>(selectColumnCache["Name"])
                };
            };

            public Guid RS232CommandID { get; set; }
            public Guid FaceID { get; set; }
            public Guid TriggerTypeID { get; set; }
            public int? Interval { get; set; }
            public string HexCommand { get; set; }
            public string ExpectedResponse { get; set; }
            public string CommandIfNotExpectedResponse { get; set; }
            public string Name { get; set; }
            public int? WriteTimeOut { get; set; }
            public int? ReadTimeOut { get; set; }

            /// <summary>
            /// Creates one typed input parameter per command column. The names must match the ones
            /// FillUpdateParameters looks up.
            /// </summary>
            public static readonly Func<RS232CommandDataObject, IDalc, IEnumerable<IDbDataParameter>>
                GenerateUpdateParameters = ( instance, dalc ) => {
                    var parameters = new List<IDbDataParameter> {
                        dalc.CreateInParameter( "@RS232CommandID", DbType.Guid ),
                        dalc.CreateInParameter( "@FaceID", DbType.Guid ),
                        dalc.CreateInParameter( "@TriggerTypeID", DbType.Guid ),
                        dalc.CreateInParameter( "@Interval", DbType.Int32 ),
                        dalc.CreateInParameter( "@HexCommand", DbType.String ),
                        dalc.CreateInParameter( "@ExpectedResponse", DbType.String ),
                        dalc.CreateInParameter( "@CommandIfNotExpectedResponse", DbType.String ),
                        dalc.CreateInParameter( "@WriteTimeout", DbType.Int32 ),
                        dalc.CreateInParameter( "@ReadTimeOut", DbType.Int32 ),
                        dalc.CreateInParameter( "@Name", DbType.String )
                    };

                    return parameters;
                };

            /// <summary>
            /// Each First lookup must find a name created in GenerateUpdateParameters, or it throws
            /// and the surrounding update rolls back.
            /// </summary>
            public static readonly Action<RS232CommandDataObject, IList<IDbDataParameter>> FillUpdateParameters =
                ( instance, parameters ) => {
                    parameters.First( p => p.ParameterName == "@RS232CommandID" ).Value = instance.RS232CommandID;
                    parameters.First( p => p.ParameterName == "@FaceID" ).Value = instance.FaceID;
                    parameters.First( p => p.ParameterName == "@TriggerTypeID" ).Value = instance.TriggerTypeID;
                    parameters.First( p => p.ParameterName == "@Interval" ).Value = instance.Interval;
                    parameters.First( p => p.ParameterName == "@HexCommand" ).Value = instance.HexCommand;
                    parameters.First( p => p.ParameterName == "@ExpectedResponse" ).Value = instance.ExpectedResponse;
                    parameters.First( p => p.ParameterName == "@CommandIfNotExpectedResponse" ).Value =
                        instance.CommandIfNotExpectedResponse;
                    parameters.First( p => p.ParameterName == "@WriteTimeout" ).Value = instance.WriteTimeOut;
                    parameters.First( p => p.ParameterName == "@ReadTimeOut" ).Value = instance.ReadTimeOut;
                    parameters.First( p => p.ParameterName == "@Name" ).Value = instance.Name;
                };

            /// <summary>
            /// Runs before any static member is used, so SelectSql and the position cache are set
            /// up before Read or SelectSql is first used.
            /// </summary>
            static RS232CommandDataObject() {
                PopulateSelectCache( columns, tableName, ref selectColumnCache, ref SelectSql );
            }
        }
    }
}
