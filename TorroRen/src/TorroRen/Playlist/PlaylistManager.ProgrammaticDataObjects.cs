/*
 * Nested row-mapping classes that move design, ad-server zone call, programmatic design and zone
 * loop data between database records and objects. Each mapper keeps a static Columns array and a
 * static dictionary from column name to position, which is filled when the type is first
 * initialised. Read copies a record's values into an object array sized by that dictionary and
 * picks each property out by position, so the select statement must return the columns in the same
 * order. For writing, GenerateParameters has the IDalc create one empty typed parameter per
 * column, and FillParameters then copies an instance's properties into those parameters by name
 * for the insert or replace statement in UpdateSql. DesignWithExternalFilesDataObject only reads
 * and has no write members.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Elnero.Playback.Client.Shared.DataAccess;
using Elnero.Playback.Client.Shared.Extensions;
using TorroRen.Playlist.Interfaces;

namespace TorroRen.Playlist
{
    public partial class PlaylistManager : IPlaylistManager, IDisposable
    {
        protected partial class DesignDataObject : BaseDataObject
        {
            /// <summary>
            /// Creates the object without touching the lock properties, unlike the overload below.
            /// </summary>
            public DesignDataObject()
            {
            }

            /// <summary>
            /// Creates the object already marked as locked, with the given Guid stored as LockedBy,
            /// so no instance from this constructor has Locked set without an owner.
            /// </summary>
            public DesignDataObject(Guid lockedBy)
            {
                Locked = true;
                LockedBy = lockedBy;
            }
        }

        /// <summary>
        /// Read-only mapper for the external-file settings of designs: it has SelectSql and Read
        /// but no UpdateSql or parameter delegates.
        /// </summary>
        protected class DesignWithExternalFilesDataObject : BaseDataObject
        {
            /// <summary>
            /// Maps a column name to its index in Columns, e.g. "DesignID" to 8. It is filled once
            /// by the static constructor and shared by every Read call.
            /// </summary>
            private static readonly Dictionary<string, int> SelectColumnCache = new Dictionary<string, int>();
            /// <summary>
            /// The order here must match the column order of SelectSql, because Read takes values
            /// by position rather than asking the record for each name. Adding a column means
            /// adding it here, in SelectSql, in Read and as a property.
            /// </summary>
            private static readonly string[] Columns = new[] { "ExternalAdditionalFilesFolderName", "ExternalAdditionalFilesFTPServer", "ExternalAdditionalFilesFTPUsername", "ExternalAdditionalFilesFTPPassword", "ExternalAdditionalFilesFTPDirectory", "EnableExternalAdditionalFiles", "ExternalAdditionalFilesExpirationDelayInMin", "ExternalAdditionalFileAsDesignNamePattern", "DesignID", "ExternalAdditionalFilesRefreshRateInMin", "ExternalAdditionalFilesProtocol", "PlayExternalFileAsDesign" };

            /// <summary>
            /// Returns only designs that either have external additional files enabled or play an
            /// external file as a design, and distinct collapses identical rows. The column list is
            /// written out by hand and must stay in step with Columns.
            /// </summary>
            public static string SelectSql = "select distinct ExternalAdditionalFilesFolderName,ExternalAdditionalFilesFTPServer,ExternalAdditionalFilesFTPUsername,ExternalAdditionalFilesFTPPassword,ExternalAdditionalFilesFTPDirectory,EnableExternalAdditionalFiles,ExternalAdditionalFilesExpirationDelayInMin,ExternalAdditionalFileAsDesignNamePattern,DesignID,ExternalAdditionalFilesRefreshRateInMin, ExternalAdditionalFilesProtocol, PlayExternalFileAsDesign from CoreDesigns where EnableExternalAdditionalFiles = 1 or PlayExternalFileAsDesign = 1";

            /// <summary>
            /// Maps one record to an object. The array length is the number of cached names (12),
            /// and each property is taken from the position stored for its name. A name missing
            /// from the cache would make the dictionary indexer throw KeyNotFoundException.
            /// </summary>
            public static Func<IDataRecord, DesignWithExternalFilesDataObject> Read = record =>
                {
                    var values = new object[SelectColumnCache.Count];
                    record.GetValues(values);
                    return new DesignWithExternalFilesDataObject()
                        {
                            ExternalAdditionalFilesFolderName = values.GetValue<string>(SelectColumnCache["ExternalAdditionalFilesFolderName"]),
                            ExternalAdditionalFilesFTPServer = values.GetValue<string>(SelectColumnCache["ExternalAdditionalFilesFTPServer"]),
                            ExternalAdditionalFilesFTPUsername = values.GetValue<string>(SelectColumnCache["ExternalAdditionalFilesFTPUsername"]),
                            ExternalAdditionalFilesFTPPassword = values.GetValue<string>(SelectColumnCache["ExternalAdditionalFilesFTPPassword"]),
                            ExternalAdditionalFilesFTPDirectory = values.GetValue<string>(SelectColumnCache["ExternalAdditionalFilesFTPDirectory"]),
                            ExternalAdditionalFilesExpirationDelayInMin = values.GetValue<int?>(SelectColumnCache["ExternalAdditionalFilesExpirationDelayInMin"]),
                            ExternalAdditionalFileAsDesignNamePattern = values.GetValue<string>(SelectColumnCache["ExternalAdditionalFileAsDesignNamePattern"]),
                            EnableExternalAdditionalFiles = values.GetValue<bool>(SelectColumnCache["EnableExternalAdditionalFiles"]),
                            DesignID = values.GetValue<Guid>(SelectColumnCache["DesignID"]),
                            ExternalAdditionalFilesRefreshRateInMin = values.GetValue<int?>(SelectColumnCache["ExternalAdditionalFilesRefreshRateInMin"]),
                            ExternalAdditionalFilesProtocol = values.GetValue<string>(SelectColumnCache["ExternalAdditionalFilesProtocol"]),
                            PlayExternalFileAsDesign = values.GetValue<bool>(SelectColumnCache["PlayExternalFileAsDesign"]),
                        };
                };

            /// <summary>
            /// The static constructor runs before any static member is first used, so the cache is
            /// full before Read can run, and static field initializers such as Columns have already
            /// run. Dictionary.Add throws on a duplicate name, which here would make the type fail
            /// to initialize.
            /// </summary>
            static DesignWithExternalFilesDataObject()
            {
                SelectColumnCache.Clear();
                // Each name gets its index in Columns, e.g. "ExternalAdditionalFilesFolderName"
                // gets 0 and "PlayExternalFileAsDesign" gets 11.
                for (var i = 0; i <= Columns.Length - 1; i++)
                {
                    SelectColumnCache.Add(Columns[i], i);
                }
            }

            public string ExternalAdditionalFilesFolderName { get; set; }

            public string ExternalAdditionalFilesFTPServer { get; set; }

            public string ExternalAdditionalFilesFTPUsername { get; set; }

            public string ExternalAdditionalFilesFTPPassword { get; set; }

            public string ExternalAdditionalFilesFTPDirectory { get; set; }

            /// <summary>
            /// Nullable, as is the refresh rate, while the two flags and DesignID are read as
            /// non-nullable types.
            /// </summary>
            public int? ExternalAdditionalFilesExpirationDelayInMin { get; set; }

            public string ExternalAdditionalFileAsDesignNamePattern { get; set; }

            public bool EnableExternalAdditionalFiles { get; set; }

            public Guid DesignID { get; set; }

            public int? ExternalAdditionalFilesRefreshRateInMin { get; set; }

            public string ExternalAdditionalFilesProtocol { get; set; }

            public bool PlayExternalFileAsDesign { get; set; }
        }

        /// <summary>
        /// Maps rows of the LastAdServerCallForZone table for both reading and writing. Unlike the
        /// external-files mapper, it leaves SelectSql and the column cache to PopulateSelectCache.
        /// </summary>
        protected class LastAdServerCallForZoneDataObject : BaseDataObject
        {
            private static readonly Dictionary<string, int> SelectColumnCache = new Dictionary<string, int>();
            private static readonly string[] Columns = new[] { "AdServerName", "ZoneID", "LastCreativeCachingUtcEpoch" };
            /// <summary>
            /// Internal rather than private, so it can be referenced outside this nested class
            /// within the assembly. It is also passed to PopulateSelectCache.
            /// </summary>
            internal const string TableName = "LastAdServerCallForZone";
            /// <summary>
            /// Has no initializer, so it stays null unless PopulateSelectCache assigns it through
            /// the ref argument in the static constructor. Any such assignment happens before code
            /// outside the constructor can read it.
            /// </summary>
            public static string SelectSql;
            /// <summary>
            /// Insert or replace removes a row that conflicts on a unique or primary key and
            /// inserts the new one, instead of failing on the conflict.
            /// </summary>
            public static string UpdateSql = @"insert or replace into LastAdServerCallForZone (
                AdServerName, ZoneID, LastCreativeCachingUtcEpoch
                ) values (
                @AdServerName, @ZoneID, @LastCreativeCachingUtcEpoch
                )";
            
            /// <summary>
            /// Uses the same positional mapping as the other mappers: the three values come from
            /// the positions stored in the cache for each name, so the select statement must return
            /// them at those positions.
            /// </summary>
            public static Func<IDataRecord, LastAdServerCallForZoneDataObject> Read = record =>
                {
                    var values = new object[SelectColumnCache.Count];
                    record.GetValues(values);
                    return new LastAdServerCallForZoneDataObject
                    {
                        AdServerName = values.GetValue<string>(SelectColumnCache["AdServerName"]),
                        ZoneId = values.GetValue<Guid>(SelectColumnCache["ZoneID"]),
                        LastCreativeCachingUtcEpoch = values.GetValue<long>(SelectColumnCache["LastCreativeCachingUtcEpoch"]),
                    };
                };

            /// <summary>
            /// Creates the three typed parameters with no values. The instance argument is not
            /// read; only the IDalc is used, and values are set afterwards by FillParameters.
            /// </summary>
            public static Func<LastAdServerCallForZoneDataObject, IDalc, IEnumerable<IDbDataParameter>> GenerateParameters = (instance, dalc) =>
                {
                    return new List<IDbDataParameter>
                    {
                        dalc.CreateInParameter("@AdServerName", DbType.String),
                        dalc.CreateInParameter("@ZoneId", DbType.Guid),
                        dalc.CreateInParameter("@LastCreativeCachingUtcEpoch", DbType.Int64)
                    };
                };

            /// <summary>
            /// Copies an instance's values into a parameter list by name. First compares names
            /// exactly, so case matters, and throws InvalidOperationException if a name is missing.
            /// The list must therefore contain the names GenerateParameters creates, spelled the
            /// same way.
            /// </summary>
            public static Action<LastAdServerCallForZoneDataObject, IList<IDbDataParameter>> FillParameters = (instance, parameters) =>
                {
                    parameters.First(p => p.ParameterName == "@AdServerName").Value = instance.AdServerName;
                    parameters.First(p => p.ParameterName == "@ZoneId").Value = instance.ZoneId;
                    parameters.First(p => p.ParameterName == "@LastCreativeCachingUtcEpoch").Value = instance.LastCreativeCachingUtcEpoch;
                };

            /// <summary>
            /// Hands the column list and table name to PopulateSelectCache, passing the cache and
            /// SelectSql by ref. A static readonly field can be passed by ref only inside its
            /// class's static constructor, so this call must stay here.
            /// </summary>
            static LastAdServerCallForZoneDataObject()
            {
                PopulateSelectCache(Columns, TableName, ref SelectColumnCache, ref SelectSql);
            }

            public string AdServerName { get; set; }
            public Guid ZoneId {get;set;}
            public long LastCreativeCachingUtcEpoch {get;set;}
        }

        /// <summary>
        /// Maps CoreProgrammaticDesigns rows for reading and writing, with the same
        /// PopulateSelectCache set-up as LastAdServerCallForZoneDataObject.
        /// </summary>
        protected class ProgrammaticDesignDataObject : BaseDataObject
        {
            private static readonly Dictionary<string, int> SelectColumnCache = new Dictionary<string, int>();
            /// <summary>
            /// Passed to PopulateSelectCache together with the table name. Read finds each property
            /// by looking its name up in the cache that call fills, so every name used in Read must
            /// appear here.
            /// </summary>
            private static readonly string[] Columns = new[] { "MediaUrl", "FileUrn", "AdServerHostName", "LastUpdate", "IsVpaid", "Extensions" };
            private const string TableName = "CoreProgrammaticDesigns";
            public static string SelectSql;
            public static string UpdateSql = @"insert or replace into CoreProgrammaticDesigns (
                MediaUrl, FileUrn, AdServerHostName, LastUpdate, IsVpaid, Extensions
                ) values (
                @MediaUrl, @FileUrn, @AdServerHostName, @LastUpdate, @IsVpaid, @Extensions
                )";

            /// <summary>
            /// Reads one record: LastUpdate and IsVpaid are read as non-nullable DateTime and bool,
            /// and the other four columns as strings.
            /// </summary>
            public static Func<IDataRecord, ProgrammaticDesignDataObject> Read = record =>
            {
                var values = new object[SelectColumnCache.Count];
                record.GetValues(values);
                return new ProgrammaticDesignDataObject()
                {
                    MediaUrl = values.GetValue<string>(SelectColumnCache["MediaUrl"]),
                    FileUrn = values.GetValue<string>(SelectColumnCache["FileUrn"]),
                    AdServerHostName = values.GetValue<string>(SelectColumnCache["AdServerHostName"]),
                    LastUpdate = values.GetValue<DateTime>(SelectColumnCache["LastUpdate"]),
                    IsVpaid = values.GetValue<bool>(SelectColumnCache["IsVpaid"]),
                    Extensions = values.GetValue<string>(SelectColumnCache["Extensions"]),
                };
            };

            public static Func<ProgrammaticDesignDataObject, IDalc, IEnumerable<IDbDataParameter>> GenerateParameters = (instance, dalc) =>
            {
                return new List<IDbDataParameter>
                    {
                        dalc.CreateInParameter("@MediaUrl", DbType.String),
                        dalc.CreateInParameter("@FileUrn", DbType.String),
                        dalc.CreateInParameter("@AdServerHostName", DbType.String),
                        dalc.CreateInParameter("@LastUpdate", DbType.DateTime),
                        dalc.CreateInParameter("@IsVpaid", DbType.Boolean),
                        dalc.CreateInParameter("@Extensions", DbType.String)
                    };
            };

            /// <summary>
            /// Sets each parameter's Value from the matching property, found by name, so the order
            /// of the list does not matter but every name must be present.
            /// </summary>
            public static Action<ProgrammaticDesignDataObject, IList<IDbDataParameter>> FillParameters = (instance, parameters) =>
            {
                parameters.First(p => p.ParameterName == "@MediaUrl").Value = instance.MediaUrl;
                parameters.First(p => p.ParameterName == "@FileUrn").Value = instance.FileUrn;
                parameters.First(p => p.ParameterName == "@AdServerHostName").Value = instance.AdServerHostName;
                parameters.First(p => p.ParameterName == "@LastUpdate").Value = instance.LastUpdate;
                parameters.First(p => p.ParameterName == "@IsVpaid").Value = instance.IsVpaid;
                parameters.First(p => p.ParameterName == "@Extensions").Value = instance.Extensions;
            };

            /// <summary>
            /// Runs before the first access to any static member, so SelectSql and the cache are
            /// set up before Read or the SQL text is used.
            /// </summary>
            static ProgrammaticDesignDataObject()
            {
                PopulateSelectCache(Columns, TableName, ref SelectColumnCache, ref SelectSql);
            }

            public string MediaUrl { get; set; }

            public string FileUrn { get; set; }

            public string AdServerHostName { get; set; }

            public bool IsVpaid { get; set; }

            public DateTime LastUpdate { get; set; }

            public string Extensions { get; set; }
        }

        private partial class ZoneLoopDataObject : BaseDataObject
        {
            /// <summary>
            /// Filled in Columns order by the static constructor in the other part of this partial
            /// class, below.
            /// </summary>
            private static readonly Dictionary<string, int> SelectColumnCache = new Dictionary<string, int>();
            /// <summary>
            /// Both SQL strings below are built from this array, so the select, the insert and Read
            /// share one column order. For example, index 2 is Start and index 13 is
            /// BookedContentBonusPlaysMaxRepetition, 14 columns in all.
            /// </summary>
            private static readonly string[] Columns = new[] { "ZoneLoopID", "ZoneID", "Start", "End", "LengthS", "FixedSpots", "Overbookable", "MinSpotLength", "MaxSpotLength", "EnableAdServing", "UseProgrammaticForUnsoldTime", "ReservedProgrammaticContentDurationInSeconds", "BookedContentBonusPlaysMaxPercentage", "BookedContentBonusPlaysMaxRepetition" };
            private const string TableName = "CoreZoneLoops";

            internal static string SelectSqlByZone = string.Format("select {0} from {1} where ZoneID = @ZoneID", string.Join(", ", Columns), TableName);
            internal static string UpdateSql = string.Format("insert or replace into {0} ( {1} ) values ( @{2} )", TableName, string.Join(", ", Columns), string.Join(", @", Columns));

            /// <summary>
            /// Reads all 14 columns as non-nullable Guid, long, int or bool values; none of the
            /// reads use a nullable type.
            /// </summary>
            internal static readonly Func<IDataRecord, ZoneLoopDataObject> Read = record =>
            {
                var values = new object[SelectColumnCache.Count];
                record.GetValues(values);
                return new ZoneLoopDataObject()
                {
                    ZoneLoopID = values.GetValue<Guid>(SelectColumnCache["ZoneLoopID"]),
                    ZoneID = values.GetValue<Guid>(SelectColumnCache["ZoneID"]),
                    Start = values.GetValue<long>(SelectColumnCache["Start"]),
                    End = values.GetValue<long>(SelectColumnCache["End"]),
                    LengthS = values.GetValue<int>(SelectColumnCache["LengthS"]),
                    FixedSpots = values.GetValue<bool>(SelectColumnCache["FixedSpots"]),
                    Overbookable = values.GetValue<bool>(SelectColumnCache["Overbookable"]),
                    MinSpotLength = values.GetValue<int>(SelectColumnCache["MinSpotLength"]),
                    MaxSpotLength = values.GetValue<int>(SelectColumnCache["MaxSpotLength"]),
                    EnableAdServing = values.GetValue<bool>(SelectColumnCache["EnableAdServing"]),
                    UseProgrammaticForUnsoldTime = values.GetValue<bool>(SelectColumnCache["UseProgrammaticForUnsoldTime"]),
                    ReservedProgrammaticContentDurationInSeconds = values.GetValue<int>(SelectColumnCache["ReservedProgrammaticContentDurationInSeconds"]),
                    BookedContentBonusPlaysMaxPercentage = values.GetValue<int>(SelectColumnCache["BookedContentBonusPlaysMaxPercentage"]),
                    BookedContentBonusPlaysMaxRepetition = values.GetValue<int>(SelectColumnCache["BookedContentBonusPlaysMaxRepetition"]),
                };
            };

            public static readonly Func<ZoneLoopDataObject, IDalc, IEnumerable<IDbDataParameter>> GenerateParameters = (instance, dalc) =>
            {
                return new List<IDbDataParameter>
                    {
                        dalc.CreateInParameter("@ZoneLoopID", DbType.Guid),
                        dalc.CreateInParameter("@ZoneID", DbType.Guid),
                        dalc.CreateInParameter("@Start", DbType.Int64),
                        dalc.CreateInParameter("@End", DbType.Int64),
                        dalc.CreateInParameter("@LengthS", DbType.Int32),
                        dalc.CreateInParameter("@FixedSpots", DbType.Boolean),
                        dalc.CreateInParameter("@Overbookable", DbType.Boolean),
                        dalc.CreateInParameter("@MinSpotLength", DbType.Int32),
                        dalc.CreateInParameter("@MaxSpotLength", DbType.Int32),
                        dalc.CreateInParameter("@EnableAdServing", DbType.Boolean),
                        dalc.CreateInParameter("@UseProgrammaticForUnsoldTime", DbType.Boolean),
                        dalc.CreateInParameter("@ReservedProgrammaticContentDurationInSeconds", DbType.Int32),
                        dalc.CreateInParameter("@BookedContentBonusPlaysMaxPercentage", DbType.Int32),
                        dalc.CreateInParameter("@BookedContentBonusPlaysMaxRepetition", DbType.Int32),
                    };
            };

            /// <summary>
            /// Looks up each parameter by exact name, so a name added to Columns needs a matching
            /// entry here and in GenerateParameters, or First throws.
            /// </summary>
            public static readonly Action<ZoneLoopDataObject, IList<IDbDataParameter>> FillParameters = (instance, parameters) =>
            {
                parameters.First(p => p.ParameterName == "@ZoneLoopID").Value = instance.ZoneLoopID;
                parameters.First(p => p.ParameterName == "@ZoneID").Value = instance.ZoneID;
                parameters.First(p => p.ParameterName == "@Start").Value = instance.Start;
                parameters.First(p => p.ParameterName == "@End").Value = instance.End;
                parameters.First(p => p.ParameterName == "@LengthS").Value = instance.LengthS;
                parameters.First(p => p.ParameterName == "@FixedSpots").Value = instance.FixedSpots;
                parameters.First(p => p.ParameterName == "@Overbookable").Value = instance.Overbookable;
                parameters.First(p => p.ParameterName == "@MinSpotLength").Value = instance.MinSpotLength;
                parameters.First(p => p.ParameterName == "@MaxSpotLength").Value = instance.MaxSpotLength;
                parameters.First(p => p.ParameterName == "@EnableAdServing").Value = instance.EnableAdServing;
                parameters.First(p => p.ParameterName == "@UseProgrammaticForUnsoldTime").Value = instance.UseProgrammaticForUnsoldTime;
                parameters.First(p => p.ParameterName == "@ReservedProgrammaticContentDurationInSeconds").Value = instance.ReservedProgrammaticContentDurationInSeconds;
                parameters.First(p => p.ParameterName == "@BookedContentBonusPlaysMaxPercentage").Value = instance.BookedContentBonusPlaysMaxPercentage;
                parameters.First(p => p.ParameterName == "@BookedContentBonusPlaysMaxRepetition").Value = instance.BookedContentBonusPlaysMaxRepetition;
            };

            internal Guid ZoneLoopID { get; set; }
            internal Guid ZoneID { get; set; }
            internal long Start { get; set; }
            internal long End { get; set; }
            internal int LengthS { get; set; }
            internal bool FixedSpots { get; set; }
            internal bool Overbookable { get; set; }
            internal int MinSpotLength { get; set; }
            internal int MaxSpotLength { get; set; }
            internal bool EnableAdServing {get; set;}
            internal bool UseProgrammaticForUnsoldTime { get; set; }
            internal int ReservedProgrammaticContentDurationInSeconds { get; set; }
            internal int BookedContentBonusPlaysMaxPercentage { get; set; }
            internal int BookedContentBonusPlaysMaxRepetition { get; set; }
        }
    }
}
