/*
 * Moves design rows between the CoreDesigns table and a flat record whose fields mirror its
 * columns. The static constructor builds SelectColumnCache and SelectSql once from Columns; Read
 * copies one data record into a new instance by each column's cached position. Writing comes in
 * two sets: UpdateSql with GenerateParameters and FillParameters replaces a whole row including
 * Locked and LockedBy, while UpdatePreservingLocksSql with the two PreservingLocks delegates
 * writes every other column and keeps the stored lock. Generate delegates only declare names and
 * types; the Fill delegate of the same set supplies the values.
 */
using Elnero.Playback.Client.Shared;
using Elnero.Playback.Client.Shared.Communication;
using Elnero.Playback.Client.Shared.DataAccess;
using Elnero.Playback.Client.Shared.EventLog;
using Elnero.Playback.Client.Shared.Extensions;
using Elnero.Playback.Client.Shared.Logging;
using Elnero.Playback.Client.Shared.Tasks;
using TorroRen.Playlist.Interfaces;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace TorroRen.Playlist
{
    /// <summary>
    /// Handles all aspects of playlist operationality.
    /// </summary>
    public partial class PlaylistManager : IPlaylistManager, IDisposable
    {
        #region DBAccess

        /// <summary>
        /// Allows safe access to the CoreDesigns table.
        /// </summary>
        protected partial class DesignDataObject : BaseDataObject
        {
            #region Fields

            public Guid DesignID;
            /// <summary>
            /// Written and read like any ordinary column; only DesignID takes part in the lock
            /// lookup.
            /// </summary>
            public Guid BundleID;
            public int BundleOrder;
            /// <summary>
            /// Stored and returned exactly as held; this class applies no path or entry-point
            /// conversion to it.
            /// </summary>
            public string URN;
            /// <summary>
            /// Milliseconds, stored as a 32-bit integer.
            /// </summary>
            public int DurationMs;
            public string Checksum;
            public bool PlayToEnd;
            public int Volume;
            /// <summary>
            /// Held as a plain integer, like MediaType and DownloadPriority, so rows move between
            /// table and record without any enum conversion in this class.
            /// </summary>
            public int Stretch;
            public int Width;
            public int Height;
            /// <summary>
            /// May be null; both Fill delegates hand the nullable value to the parameter as it is.
            /// </summary>
            public Nullable<Guid> TriggeredByBundleID;
            public bool EnableExternalAdditionalFiles;
            public string ExternalAdditionalFilesFolderName;
            public string ExternalAdditionalFilesFTPServer;
            public string ExternalAdditionalFilesFTPUsername;
            public string ExternalAdditionalFilesFTPPassword;
            public string ExternalAdditionalFilesFTPDirectory;
            public bool DisableTransitions;
            /// <summary>
            /// Optional bound; when null, both Fill delegates write DBNull instead of a date.
            /// </summary>
            public Nullable<DateTime> ValidFromUtc;
            public Nullable<DateTime> ValidUntilUtc;
            public int Saturation;
            public string DesignGroup;
            public bool DoNotPlay;
            /// <summary>
            /// Nullable here, so a row can hold no content type; written with DbType.Guid like the
            /// other identifiers.
            /// </summary>
            public Nullable<Guid> ContentTypeID;
            public bool IsPriority;
            /// <summary>
            /// Plain integer in the table and in this record, sent as an Int32 parameter.
            /// </summary>
            public int DownloadPriority;
            /// <summary>
            /// Nullable identifier, assigned to its parameter as it is, like TriggeredByBundleID
            /// and ContentTypeID.
            /// </summary>
            public Nullable<Guid> ProgrammaticModeID;
            public string ProgrammaticUrl;
            public bool ForceFullScreen;
            public bool PlayExternalFileAsDesign;
            /// <summary>
            /// Minutes, nullable, written as Int32; together with the refresh rate below these are
            /// the only nullable integers in the row.
            /// </summary>
            public Nullable<int> ExternalAdditionalFilesExpirationDelayInMin;
            public Nullable<int> ExternalAdditionalFilesRefreshRateInMin;
            public string ExternalAdditionalFileAsDesignNamePattern;
            /// <summary>
            /// Integer form of the media type; held like Stretch, with no enum conversion here.
            /// </summary>
            public int MediaType;
            public bool SkipSpotIfEmptyVast;
            /// <summary>
            /// Kept as one text column: the Fill delegates turn the dictionary into text with
            /// SerializeAttributes and Read turns it back with DeserializeAttributes, both given
            /// the table name.
            /// </summary>
            public Dictionary<string, string> Attributes;
            public bool MustRespectAspectRatio;
            /// <summary>
            /// Held as text, not a number, both in this record and in its parameter.
            /// </summary>
            public string ExternalAdditionalFilesProtocol;
            /// <summary>
            /// Not listed in Columns, so Read never sets it and it stays false on loaded records;
            /// it only reaches the table through UpdateSql and FillParameters.
            /// </summary>
            public bool Locked;
            /// <summary>
            /// Written only when Locked is true; otherwise FillParameters sends DBNull, so an
            /// unlocked row stores NULL whatever this field holds. Like Locked, Read leaves it as
            /// Guid.Empty.
            /// </summary>
            public Guid LockedBy;

            #endregion

            #region Query Metadata

            /// <summary>
            /// Passed to the base-class helpers for building the select and for turning attributes
            /// into text and back; the SQL strings below spell the table name out themselves.
            /// </summary>
            private const string TableName = "CoreDesigns";
            /// <summary>
            /// Filled through a ref argument by the static constructor; stays null until that
            /// constructor has run.
            /// </summary>
            public static string SelectSql;
            /// <summary>
            /// Shared by all instances and threads. Read sizes its value array from Count and takes
            /// each column's index from here, so every name Read asks for must be present or the
            /// indexer throws KeyNotFoundException.
            /// </summary>
            public static Dictionary<string, int> SelectColumnCache = new Dictionary<string, int>();
            /// <summary>
            /// Column names handed to PopulateSelectCache; every field except Locked and LockedBy
            /// is listed, so a new field needs its name here, a line in Read, entries in all four
            /// parameter delegates and a column in both statements.
            /// </summary>
            public static string[] Columns = new string[]
            {
                "DesignID", "BundleID", "BundleOrder", "URN",
                "DurationMs", "Checksum",
                "PlayToEnd", "Volume", "Stretch", "Width", "Height",
                "TriggeredByBundleID", "EnableExternalAdditionalFiles", "ExternalAdditionalFilesFolderName",
                "ExternalAdditionalFilesFTPServer", "ExternalAdditionalFilesFTPUsername", "ExternalAdditionalFilesFTPPassword",
                "ExternalAdditionalFilesFTPDirectory",
                "DisableTransitions",
                "ValidFromUtc", "ValidUntilUtc", "Saturation", "DesignGroup", "DoNotPlay",
                "ContentTypeID",
                "IsPriority",
                "DownloadPriority",
                "ProgrammaticModeID",
                "ProgrammaticUrl",
                "ForceFullScreen",
                "PlayExternalFileAsDesign",
                "ExternalAdditionalFilesExpirationDelayInMin",
                "ExternalAdditionalFilesRefreshRateInMin",
                "ExternalAdditionalFileAsDesignNamePattern",
                "MediaType",
                "SkipSpotIfEmptyVast",
                "Attributes",
                "MustRespectAspectRatio",
                "ExternalAdditionalFilesProtocol"
    };

            /// <summary>
            /// Insert-or-replace over all columns including Locked and LockedBy: when the insert
            /// clashes with a stored row's unique key, that row is replaced as a whole, so the lock
            /// written is whatever the instance holds. Needs the list from GenerateParameters
            /// filled by FillParameters.
            /// </summary>
            public static string UpdateSql =
@"insert or replace into CoreDesigns (
                DesignID, BundleID, BundleOrder, URN, DurationMs, Checksum, PlayToEnd, Volume, Stretch,
                Width, Height, Locked, LockedBy, TriggeredByBundleID, EnableExternalAdditionalFiles, ExternalAdditionalFilesFolderName,
                ExternalAdditionalFilesFTPServer, ExternalAdditionalFilesFTPUsername, ExternalAdditionalFilesFTPPassword,
                ExternalAdditionalFilesFTPDirectory, DisableTransitions, ValidFromUtc, ValidUntilUtc, Saturation, DesignGroup,
                DoNotPlay, ContentTypeID, IsPriority, DownloadPriority, ProgrammaticModeID, ProgrammaticUrl, ForceFullScreen,
                PlayExternalFileAsDesign, ExternalAdditionalFilesExpirationDelayInMin, ExternalAdditionalFilesRefreshRateInMin,
                ExternalAdditionalFileAsDesignNamePattern, MediaType, SkipSpotIfEmptyVast, Attributes, MustRespectAspectRatio,
                ExternalAdditionalFilesProtocol
                ) values (
                @DesignID, @BundleID, @BundleOrder, @URN, @DurationMs, @Checksum, @PlayToEnd, @Volume, @Stretch, @Width, @Height,
                @Locked, @LockedBy, @TriggeredByBundleID, @EnableExternalAdditionalFiles, @ExternalAdditionalFilesFolderName,
                @ExternalAdditionalFilesFTPServer, @ExternalAdditionalFilesFTPUsername, @ExternalAdditionalFilesFTPPassword,
                @ExternalAdditionalFilesFTPDirectory, @DisableTransitions, @ValidFromUtc, @ValidUntilUtc, @Saturation, @DesignGroup,
                @DoNotPlay, @ContentTypeID, @IsPriority, @DownloadPriority, @ProgrammaticModeID, @ProgrammaticUrl, @ForceFullScreen,
                @PlayExternalFileAsDesign, @ExternalAdditionalFilesExpirationDelayInMin, @ExternalAdditionalFilesRefreshRateInMin,
                @ExternalAdditionalFileAsDesignNamePattern, @MediaType, @SkipSpotIfEmptyVast, @Attributes, @MustRespectAspectRatio,
                @ExternalAdditionalFilesProtocol
                )"
                ;

            /// <summary>
            /// The inner select turns the parameters into a one-row table named new, left-joined to
            /// the stored row with the same DesignID to pick up its Locked and LockedBy. Example: a
            /// stored row with Locked 1 keeps Locked 1 and its LockedBy after the update; for a
            /// DesignID not yet stored the join finds nothing and both lock columns are inserted as
            /// NULL.
            /// </summary>
            public static string UpdatePreservingLocksSql =
@"insert or replace into CoreDesigns (DesignID, BundleID, BundleOrder, URN, DurationMs, Checksum, PlayToEnd, Volume, Stretch, Width, Height, Locked, LockedBy, TriggeredByBundleID, EnableExternalAdditionalFiles, ExternalAdditionalFilesFolderName, ExternalAdditionalFilesFTPServer, ExternalAdditionalFilesFTPUsername, ExternalAdditionalFilesFTPPassword, ExternalAdditionalFilesFTPDirectory, DisableTransitions, ValidFromUtc, ValidUntilUtc, Saturation, DesignGroup, DoNotPlay, ContentTypeID, IsPriority, DownloadPriority, ProgrammaticModeID, ProgrammaticUrl, ForceFullScreen, PlayExternalFileAsDesign, ExternalAdditionalFilesExpirationDelayInMin, ExternalAdditionalFilesRefreshRateInMin, ExternalAdditionalFileAsDesignNamePattern, MediaType, SkipSpotIfEmptyVast, Attributes, MustRespectAspectRatio, ExternalAdditionalFilesProtocol)
                                                    select
                                                        @DesignID,
                                                        new.BundleID,
                                                        new.BundleOrder,
                                                        new.URN,
                                                        new.DurationMs,
                                                        new.Checksum,
                                                        new.PlayToEnd,
                                                        new.Volume,
                                                        new.Stretch,
                                                        new.Width,
                                                        new.Height,
                                                        old.Locked,
                                                        old.LockedBy,
                                                        new.TriggeredByBundleID,
                                                        new.EnableExternalAdditionalFiles,
                                                        new.ExternalAdditionalFilesFolderName,
                                                        new.ExternalAdditionalFilesFTPServer,
                                                        new.ExternalAdditionalFilesFTPUsername,
                                                        new.ExternalAdditionalFilesFTPPassword,
                                                        new.ExternalAdditionalFilesFTPDirectory,
                                                        new.DisableTransitions,
                                                        new.ValidFromUtc,
                                                        new.ValidUntilUtc,
                                                        new.Saturation,
                                                        new.DesignGroup,
                                                        new.DoNotPlay,
                                                        new.ContentTypeID,
                                                        new.IsPriority,
                                                        new.DownloadPriority,
                                                        new.ProgrammaticModeID,
                                                        new.ProgrammaticUrl,
                                                        new.ForceFullScreen,
                                                        new.PlayExternalFileAsDesign,
                                                        new.ExternalAdditionalFilesExpirationDelayInMin,
                                                        new.ExternalAdditionalFilesRefreshRateInMin,
                                                        new.ExternalAdditionalFileAsDesignNamePattern,
                                                        new.MediaType,
                                                        new.SkipSpotIfEmptyVast,
                                                        new.Attributes,
                                                        new.MustRespectAspectRatio,
                                                        new.ExternalAdditionalFilesProtocol
                                                    from (select
                                                            @DesignID as DesignID,
                                                            @BundleID as BundleID,
                                                            @BundleOrder as BundleOrder,
                                                            @URN as URN,
                                                            @DurationMs as DurationMs,
                                                            @Checksum as Checksum,
                                                            @PlayToEnd as PlayToEnd,
                                                            @Volume as Volume,
                                                            @Stretch as Stretch,
                                                            @Width as Width,
                                                            @Height as Height,
                                                            @TriggeredByBundleID as TriggeredByBundleID,
                                                            @EnableExternalAdditionalFiles as EnableExternalAdditionalFiles,
                                                            @ExternalAdditionalFilesFolderName as ExternalAdditionalFilesFolderName,
                                                            @ExternalAdditionalFilesFTPServer as ExternalAdditionalFilesFTPServer,
                                                            @ExternalAdditionalFilesFTPUsername as ExternalAdditionalFilesFTPUsername,
                                                            @ExternalAdditionalFilesFTPPassword as ExternalAdditionalFilesFTPPassword,
                                                            @ExternalAdditionalFilesFTPDirectory as ExternalAdditionalFilesFTPDirectory,   
                                                            @DisableTransitions as DisableTransitions,
                                                            @ValidFromUtc as ValidFromUtc,
                                                            @ValidUntilUtc as ValidUntilUtc,
                                                            @Saturation as Saturation,
                                                            @DesignGroup as DesignGroup,
                                                            @DoNotPlay as DoNotPlay,
                                                            @ContentTypeID as ContentTypeID,
                                                            @IsPriority as IsPriority,
                                                            @DownloadPriority as DownloadPriority,
                                                            @ProgrammaticModeID as ProgrammaticModeID,
                                                            @ProgrammaticUrl as ProgrammaticUrl,
                                                            @ForceFullScreen as ForceFullScreen,
                                                            @PlayExternalFileAsDesign as PlayExternalFileAsDesign,
                                                            @ExternalAdditionalFilesExpirationDelayInMin as ExternalAdditionalFilesExpirationDelayInMin,
                                                            @ExternalAdditionalFilesRefreshRateInMin as ExternalAdditionalFilesRefreshRateInMin,
                                                            @ExternalAdditionalFileAsDesignNamePattern as ExternalAdditionalFileAsDesignNamePattern,
                                                            @MediaType as MediaType,
                                                            @SkipSpotIfEmptyVast as SkipSpotIfEmptyVast,
                                                            @Attributes as Attributes,
                                                            @MustRespectAspectRatio as MustRespectAspectRatio,
                                                            @ExternalAdditionalFilesProtocol as ExternalAdditionalFilesProtocol
                                                    ) as new
                                                    left join
                                                    (
                                                        select DesignID, Locked, LockedBy
                                                        from CoreDesigns
                                                        where DesignID = @DesignID
                                                    ) as old on new.DesignID = old.DesignID"
                                                ;

            /// <summary>
            /// Builds one record from a data row by position: each column's index comes from
            /// SelectColumnCache, so rows must arrive with their columns in the order the cache
            /// records.
            /// </summary>
            public static Func<IDataRecord, DesignDataObject> Read =
            record =>
            {
                // Sized to the cache, so if the reader returns more columns, GetValues copies only
                // as many as fit.
                var values = new object[SelectColumnCache.Count];
                // Copies the whole row in one call; typed conversion then happens per field
                // through GetValue.
                record.GetValues(values);
                // Locked and LockedBy are not set here and keep their defaults, false and
                // Guid.Empty.
                return new DesignDataObject
                {
                    DesignID = values.GetValue<Guid>(SelectColumnCache["DesignID"]),
                    BundleID = values.GetValue<Guid>(SelectColumnCache["BundleID"]),
                    BundleOrder = values.GetValue<int>(SelectColumnCache["BundleOrder"]),
                    URN = values.GetValue<string>(SelectColumnCache["URN"]),
                    DurationMs = values.GetValue<int>(SelectColumnCache["DurationMs"]),
                    Checksum = values.GetValue<string>(SelectColumnCache["Checksum"]),
                    PlayToEnd = values.GetValue<bool>(SelectColumnCache["PlayToEnd"]),
                    Volume = values.GetValue<int>(SelectColumnCache["Volume"]),
                    Stretch = values.GetValue<int>(SelectColumnCache["Stretch"]),
                    Width = values.GetValue<int>(SelectColumnCache["Width"]),
                    Height = values.GetValue<int>(SelectColumnCache["Height"]),
                    TriggeredByBundleID = values.GetValue<Nullable<Guid>>(SelectColumnCache["TriggeredByBundleID"]),
                    EnableExternalAdditionalFiles = values.GetValue<bool>(SelectColumnCache["EnableExternalAdditionalFiles"]),
                    ExternalAdditionalFilesFolderName = values.GetValue<string>(SelectColumnCache["ExternalAdditionalFilesFolderName"]),
                    ExternalAdditionalFilesFTPServer = values.GetValue<string>(SelectColumnCache["ExternalAdditionalFilesFTPServer"]),
                    ExternalAdditionalFilesFTPUsername = values.GetValue<string>(SelectColumnCache["ExternalAdditionalFilesFTPUsername"]),
                    ExternalAdditionalFilesFTPPassword = values.GetValue<string>(SelectColumnCache["ExternalAdditionalFilesFTPPassword"]),
                    ExternalAdditionalFilesFTPDirectory = values.GetValue<string>(SelectColumnCache["ExternalAdditionalFilesFTPDirectory"]),
                    DisableTransitions = values.GetValue<bool>(SelectColumnCache["DisableTransitions"]),
                    ValidFromUtc = values.GetValue<Nullable<DateTime>>(SelectColumnCache["ValidFromUtc"]),
                    ValidUntilUtc = values.GetValue<Nullable<DateTime>>(SelectColumnCache["ValidUntilUtc"]),
                    Saturation = values.GetValue<int>(SelectColumnCache["Saturation"]),
                    DesignGroup = values.GetValue<string>(SelectColumnCache["DesignGroup"]),
                    DoNotPlay = values.GetValue<bool>(SelectColumnCache["DoNotPlay"]),
                    ContentTypeID = values.GetValue<Nullable<Guid>>(SelectColumnCache["ContentTypeID"]),
                    IsPriority = values.GetValue<bool>(SelectColumnCache["IsPriority"]),
                    DownloadPriority = values.GetValue<int>(SelectColumnCache["DownloadPriority"]),
                    ProgrammaticModeID = values.GetValue<Nullable<Guid>>(SelectColumnCache["ProgrammaticModeID"]),
                    ProgrammaticUrl = values.GetValue<string>(SelectColumnCache["ProgrammaticUrl"]),
                    ForceFullScreen = values.GetValue<bool>(SelectColumnCache["ForceFullScreen"]),
                    PlayExternalFileAsDesign = values.GetValue<bool>(SelectColumnCache["PlayExternalFileAsDesign"]),
                    ExternalAdditionalFilesExpirationDelayInMin = values.GetValue<Nullable<int>>(SelectColumnCache["ExternalAdditionalFilesExpirationDelayInMin"]),
                    ExternalAdditionalFilesRefreshRateInMin = values.GetValue<Nullable<int>>(SelectColumnCache["ExternalAdditionalFilesRefreshRateInMin"]),
                    ExternalAdditionalFileAsDesignNamePattern = values.GetValue<string>(SelectColumnCache["ExternalAdditionalFileAsDesignNamePattern"]),
                    MediaType = values.GetValue<int>(SelectColumnCache["MediaType"]),
                    SkipSpotIfEmptyVast = values.GetValue<bool>(SelectColumnCache["SkipSpotIfEmptyVast"]),
                    Attributes = DeserializeAttributes(values.GetValue<string>(SelectColumnCache["Attributes"]), TableName),
                    MustRespectAspectRatio = values.GetValue<bool>(SelectColumnCache["MustRespectAspectRatio"]),
                    ExternalAdditionalFilesProtocol = values.GetValue<string>(SelectColumnCache["ExternalAdditionalFilesProtocol"])
                };
            };

            /// <summary>
            /// Declares one parameter per column of UpdateSql, with names and DbTypes only. The
            /// names must match FillParameters exactly, because its First lookups throw
            /// InvalidOperationException when a name is not in the list.
            /// </summary>
            public static Func<DesignDataObject, IDalc, IEnumerable<IDbDataParameter>> GenerateParameters =
            (instance, dalc) => new List<IDbDataParameter>
            {
                dalc.CreateInParameter("@DesignID", System.Data.DbType.Guid),
                dalc.CreateInParameter("@BundleID", System.Data.DbType.Guid),
                dalc.CreateInParameter("@BundleOrder", System.Data.DbType.Int32),
                dalc.CreateInParameter("@URN", System.Data.DbType.String),
                dalc.CreateInParameter("@DurationMs", System.Data.DbType.Int32),
                dalc.CreateInParameter("@Checksum", System.Data.DbType.String),
                dalc.CreateInParameter("@PlayToEnd", System.Data.DbType.Boolean),
                dalc.CreateInParameter("@Volume", System.Data.DbType.Int32),
                dalc.CreateInParameter("@Stretch", System.Data.DbType.Int32),
                dalc.CreateInParameter("@Width", System.Data.DbType.Int32),
                dalc.CreateInParameter("@Height", System.Data.DbType.Int32),
                dalc.CreateInParameter("@Locked", System.Data.DbType.Boolean),
                dalc.CreateInParameter("@LockedBy", System.Data.DbType.Guid),
                dalc.CreateInParameter("@TriggeredByBundleID", System.Data.DbType.Guid),
                dalc.CreateInParameter("@EnableExternalAdditionalFiles", System.Data.DbType.Boolean),
                dalc.CreateInParameter("@ExternalAdditionalFilesFolderName", System.Data.DbType.String),
                dalc.CreateInParameter("@ExternalAdditionalFilesFTPServer", System.Data.DbType.String),
                dalc.CreateInParameter("@ExternalAdditionalFilesFTPUsername", System.Data.DbType.String),
                dalc.CreateInParameter("@ExternalAdditionalFilesFTPPassword", System.Data.DbType.String),
                dalc.CreateInParameter("@ExternalAdditionalFilesFTPDirectory", System.Data.DbType.String),
                dalc.CreateInParameter("@DisableTransitions", System.Data.DbType.Boolean),
                dalc.CreateInParameter("@ValidFromUtc", System.Data.DbType.DateTime),
                dalc.CreateInParameter("@ValidUntilUtc", System.Data.DbType.DateTime),
                dalc.CreateInParameter("@Saturation", System.Data.DbType.Int32),
                dalc.CreateInParameter("@DesignGroup", System.Data.DbType.String),
                dalc.CreateInParameter("@DoNotPlay", System.Data.DbType.Boolean),
                dalc.CreateInParameter("@ContentTypeID", System.Data.DbType.Guid),
                dalc.CreateInParameter("@IsPriority", System.Data.DbType.Boolean),
                dalc.CreateInParameter("@DownloadPriority", System.Data.DbType.Int32),
                dalc.CreateInParameter("@ProgrammaticModeID", System.Data.DbType.Guid),
                dalc.CreateInParameter("@ProgrammaticUrl", System.Data.DbType.String),
                dalc.CreateInParameter("@ForceFullScreen", System.Data.DbType.Boolean),
                dalc.CreateInParameter("@PlayExternalFileAsDesign", System.Data.DbType.Boolean),
                dalc.CreateInParameter("@ExternalAdditionalFilesExpirationDelayInMin", System.Data.DbType.Int32),
                dalc.CreateInParameter("@ExternalAdditionalFilesRefreshRateInMin", System.Data.DbType.Int32),
                dalc.CreateInParameter("@ExternalAdditionalFileAsDesignNamePattern", System.Data.DbType.String),
                dalc.CreateInParameter("@MediaType", System.Data.DbType.Int32),
                dalc.CreateInParameter("@SkipSpotIfEmptyVast", System.Data.DbType.Boolean),
                dalc.CreateInParameter("@Attributes", System.Data.DbType.String),
                dalc.CreateInParameter("@MustRespectAspectRatio", System.Data.DbType.Boolean),
                dalc.CreateInParameter("@ExternalAdditionalFilesProtocol", System.Data.DbType.String)
            };

            public static Func<DesignDataObject, IDalc, IEnumerable<IDbDataParameter>> GeneratePreservingLocksParameters =
            (instance, dalc) => new List<IDbDataParameter>
            {
                dalc.CreateInParameter("@DesignID", System.Data.DbType.Guid),
                dalc.CreateInParameter("@BundleID", System.Data.DbType.Guid),
                dalc.CreateInParameter("@BundleOrder", System.Data.DbType.Int32),
                dalc.CreateInParameter("@URN", System.Data.DbType.String),
                dalc.CreateInParameter("@DurationMs", System.Data.DbType.Int32),
                dalc.CreateInParameter("@Checksum", System.Data.DbType.String),
                dalc.CreateInParameter("@PlayToEnd", System.Data.DbType.Boolean),
                dalc.CreateInParameter("@Volume", System.Data.DbType.Int32),
                dalc.CreateInParameter("@Stretch", System.Data.DbType.Int32),
                dalc.CreateInParameter("@Width", System.Data.DbType.Int32),
                dalc.CreateInParameter("@Height", System.Data.DbType.Int32),
                dalc.CreateInParameter("@TriggeredByBundleID", System.Data.DbType.Guid),
                dalc.CreateInParameter("@EnableExternalAdditionalFiles", System.Data.DbType.Boolean),
                dalc.CreateInParameter("@ExternalAdditionalFilesFolderName", System.Data.DbType.String),
                dalc.CreateInParameter("@ExternalAdditionalFilesFTPServer", System.Data.DbType.String),
                dalc.CreateInParameter("@ExternalAdditionalFilesFTPUsername", System.Data.DbType.String),
                dalc.CreateInParameter("@ExternalAdditionalFilesFTPPassword", System.Data.DbType.String),
                dalc.CreateInParameter("@ExternalAdditionalFilesFTPDirectory", System.Data.DbType.String),
                dalc.CreateInParameter("@DisableTransitions", System.Data.DbType.Boolean),
                dalc.CreateInParameter("@ValidFromUtc", System.Data.DbType.DateTime),
                dalc.CreateInParameter("@ValidUntilUtc", System.Data.DbType.DateTime),
                dalc.CreateInParameter("@Saturation", System.Data.DbType.Int32),
                dalc.CreateInParameter("@DesignGroup", System.Data.DbType.String),
                dalc.CreateInParameter("@DoNotPlay", System.Data.DbType.Boolean),
                dalc.CreateInParameter("@ContentTypeID", System.Data.DbType.Guid),
                dalc.CreateInParameter("@IsPriority", System.Data.DbType.Boolean),
                dalc.CreateInParameter("@DownloadPriority", System.Data.DbType.Int32),
                dalc.CreateInParameter("@ProgrammaticModeID", System.Data.DbType.Guid),
                dalc.CreateInParameter("@ProgrammaticUrl", System.Data.DbType.String),
                dalc.CreateInParameter("@ForceFullScreen", System.Data.DbType.Boolean),
                dalc.CreateInParameter("@PlayExternalFileAsDesign", System.Data.DbType.Boolean),
                dalc.CreateInParameter("@ExternalAdditionalFilesExpirationDelayInMin", System.Data.DbType.Int32),
                dalc.CreateInParameter("@ExternalAdditionalFilesRefreshRateInMin", System.Data.DbType.Int32),
                dalc.CreateInParameter("@ExternalAdditionalFileAsDesignNamePattern", System.Data.DbType.String),
                dalc.CreateInParameter("@MediaType", System.Data.DbType.Int32),
                dalc.CreateInParameter("@SkipSpotIfEmptyVast", System.Data.DbType.Boolean),
                dalc.CreateInParameter("@Attributes", System.Data.DbType.String),
                dalc.CreateInParameter("@MustRespectAspectRatio", System.Data.DbType.Boolean),
                dalc.CreateInParameter("@ExternalAdditionalFilesProtocol", System.Data.DbType.String)
            };

            public static Action<DesignDataObject, IList<IDbDataParameter>> FillParameters =
            (instance, parameters) =>
            {
                // @DesignID serves as the row key for the insert-or-replace.
                parameters.First(p => p.ParameterName == "@DesignID").Value = instance.DesignID;
                parameters.First(p => p.ParameterName == "@BundleID").Value = instance.BundleID;
                parameters.First(p => p.ParameterName == "@BundleOrder").Value = instance.BundleOrder;
                parameters.First(p => p.ParameterName == "@URN").Value = instance.URN;
                parameters.First(p => p.ParameterName == "@DurationMs").Value = instance.DurationMs;
                parameters.First(p => p.ParameterName == "@Checksum").Value = instance.Checksum;
                parameters.First(p => p.ParameterName == "@PlayToEnd").Value = instance.PlayToEnd;
                parameters.First(p => p.ParameterName == "@Volume").Value = instance.Volume;
                parameters.First(p => p.ParameterName == "@Stretch").Value = instance.Stretch;
                parameters.First(p => p.ParameterName == "@Width").Value = instance.Width;
                parameters.First(p => p.ParameterName == "@Height").Value = instance.Height;
                // UpdateSql has no fallback to the stored lock, so a record loaded by Read and
                // saved through this path writes Locked false.
                parameters.First(p => p.ParameterName == "@Locked").Value = instance.Locked;
                // Example: Locked false with any LockedBy sends DBNull; Locked true sends the
                // boxed Guid.
                parameters.First(p => p.ParameterName == "@LockedBy").Value = instance.Locked ? instance.LockedBy as object : DBNull.Value;
                parameters.First(p => p.ParameterName == "@TriggeredByBundleID").Value = instance.TriggeredByBundleID;
                parameters.First(p => p.ParameterName == "@EnableExternalAdditionalFiles").Value = instance.EnableExternalAdditionalFiles;
                parameters.First(p => p.ParameterName == "@ExternalAdditionalFilesFolderName").Value = instance.ExternalAdditionalFilesFolderName;
                parameters.First(p => p.ParameterName == "@ExternalAdditionalFilesFTPServer").Value = instance.ExternalAdditionalFilesFTPServer;
                parameters.First(p => p.ParameterName == "@ExternalAdditionalFilesFTPUsername").Value = instance.ExternalAdditionalFilesFTPUsername;
                parameters.First(p => p.ParameterName == "@ExternalAdditionalFilesFTPPassword").Value = instance.ExternalAdditionalFilesFTPPassword;
                parameters.First(p => p.ParameterName == "@ExternalAdditionalFilesFTPDirectory").Value = instance.ExternalAdditionalFilesFTPDirectory;
                parameters.First(p => p.ParameterName == "@DisableTransitions").Value = instance.DisableTransitions;
                // Null becomes DBNull; otherwise the as-cast and GetValueOrDefault only unwrap the
                // stored DateTime, which is boxed as a plain DateTime.
                parameters.First(p => p.ParameterName == "@ValidFromUtc").Value = (instance.ValidFromUtc == null) ? DBNull.Value as object : (instance.ValidFromUtc as DateTime?).GetValueOrDefault();
                parameters.First(p => p.ParameterName == "@ValidUntilUtc").Value = (instance.ValidUntilUtc == null) ? DBNull.Value as object : (instance.ValidUntilUtc as DateTime?).GetValueOrDefault();
                parameters.First(p => p.ParameterName == "@Saturation").Value = instance.Saturation;
                parameters.First(p => p.ParameterName == "@DesignGroup").Value = instance.DesignGroup;
                parameters.First(p => p.ParameterName == "@DoNotPlay").Value = instance.DoNotPlay;
                // Nullable Guid passed as it is, like the other optional identifiers.
                parameters.First(p => p.ParameterName == "@ContentTypeID").Value = instance.ContentTypeID;
                parameters.First(p => p.ParameterName == "@IsPriority").Value = instance.IsPriority;
                parameters.First(p => p.ParameterName == "@DownloadPriority").Value = instance.DownloadPriority;
                parameters.First(p => p.ParameterName == "@ProgrammaticModeID").Value = instance.ProgrammaticModeID;
                parameters.First(p => p.ParameterName == "@ProgrammaticUrl").Value = instance.ProgrammaticUrl;
                parameters.First(p => p.ParameterName == "@ForceFullScreen").Value = instance.ForceFullScreen;
                parameters.First(p => p.ParameterName == "@PlayExternalFileAsDesign").Value = instance.PlayExternalFileAsDesign;
                parameters.First(p => p.ParameterName == "@ExternalAdditionalFilesExpirationDelayInMin").Value = instance.ExternalAdditionalFilesExpirationDelayInMin;
                parameters.First(p => p.ParameterName == "@ExternalAdditionalFilesRefreshRateInMin").Value = instance.ExternalAdditionalFilesRefreshRateInMin;
                parameters.First(p => p.ParameterName == "@ExternalAdditionalFileAsDesignNamePattern").Value = instance.ExternalAdditionalFileAsDesignNamePattern;
                // Integer form, matching how Read loads it.
                parameters.First(p => p.ParameterName == "@MediaType").Value = instance.MediaType;
                parameters.First(p => p.ParameterName == "@SkipSpotIfEmptyVast").Value = instance.SkipSpotIfEmptyVast;
                // The dictionary goes in as the text produced by SerializeAttributes, the
                // counterpart of the DeserializeAttributes call in Read.
                parameters.First(p => p.ParameterName == "@Attributes").Value = SerializeAttributes(instance.Attributes, TableName);
                parameters.First(p => p.ParameterName == "@MustRespectAspectRatio").Value = instance.MustRespectAspectRatio;
                parameters.First(p => p.ParameterName == "@ExternalAdditionalFilesProtocol").Value = instance.ExternalAdditionalFilesProtocol;
            };

            /// <summary>
            /// Same values as FillParameters minus the lock fields, so on this path the instance's
            /// Locked and LockedBy have no effect; must be paired with
            /// GeneratePreservingLocksParameters.
            /// </summary>
            public static Action<DesignDataObject, IList<IDbDataParameter>> FillPreservingLocksParameters =
            (instance, parameters) =>
            {
                // @DesignID feeds both the new row and the subquery that looks up the stored lock
                // columns.
                parameters.First(p => p.ParameterName == "@DesignID").Value = instance.DesignID;
                parameters.First(p => p.ParameterName == "@BundleID").Value = instance.BundleID;
                parameters.First(p => p.ParameterName == "@BundleOrder").Value = instance.BundleOrder;
                parameters.First(p => p.ParameterName == "@URN").Value = instance.URN;
                parameters.First(p => p.ParameterName == "@DurationMs").Value = instance.DurationMs;
                parameters.First(p => p.ParameterName == "@Checksum").Value = instance.Checksum;
                parameters.First(p => p.ParameterName == "@PlayToEnd").Value = instance.PlayToEnd;
                parameters.First(p => p.ParameterName == "@Volume").Value = instance.Volume;
                parameters.First(p => p.ParameterName == "@Stretch").Value = instance.Stretch;
                parameters.First(p => p.ParameterName == "@Width").Value = instance.Width;
                parameters.First(p => p.ParameterName == "@Height").Value = instance.Height;
                parameters.First(p => p.ParameterName == "@TriggeredByBundleID").Value = instance.TriggeredByBundleID;
                parameters.First(p => p.ParameterName == "@EnableExternalAdditionalFiles").Value = instance.EnableExternalAdditionalFiles;
                parameters.First(p => p.ParameterName == "@ExternalAdditionalFilesFolderName").Value = instance.ExternalAdditionalFilesFolderName;
                parameters.First(p => p.ParameterName == "@ExternalAdditionalFilesFTPServer").Value = instance.ExternalAdditionalFilesFTPServer;
                parameters.First(p => p.ParameterName == "@ExternalAdditionalFilesFTPUsername").Value = instance.ExternalAdditionalFilesFTPUsername;
                parameters.First(p => p.ParameterName == "@ExternalAdditionalFilesFTPPassword").Value = instance.ExternalAdditionalFilesFTPPassword;
                parameters.First(p => p.ParameterName == "@ExternalAdditionalFilesFTPDirectory").Value = instance.ExternalAdditionalFilesFTPDirectory;
                parameters.First(p => p.ParameterName == "@DisableTransitions").Value = instance.DisableTransitions;
                // Same DBNull handling as in FillParameters, so both paths store missing dates the
                // same way.
                parameters.First(p => p.ParameterName == "@ValidFromUtc").Value = (instance.ValidFromUtc == null) ? DBNull.Value as object : (instance.ValidFromUtc as DateTime?).GetValueOrDefault();
                parameters.First(p => p.ParameterName == "@ValidUntilUtc").Value = (instance.ValidUntilUtc == null) ? DBNull.Value as object : (instance.ValidUntilUtc as DateTime?).GetValueOrDefault();
                parameters.First(p => p.ParameterName == "@Saturation").Value = instance.Saturation;
                parameters.First(p => p.ParameterName == "@DesignGroup").Value = instance.DesignGroup;
                parameters.First(p => p.ParameterName == "@DoNotPlay").Value = instance.DoNotPlay;
                parameters.First(p => p.ParameterName == "@ContentTypeID").Value = instance.ContentTypeID;
                parameters.First(p => p.ParameterName == "@IsPriority").Value = instance.IsPriority;
                parameters.First(p => p.ParameterName == "@DownloadPriority").Value = instance.DownloadPriority;
                parameters.First(p => p.ParameterName == "@ProgrammaticModeID").Value = instance.ProgrammaticModeID;
                parameters.First(p => p.ParameterName == "@ProgrammaticUrl").Value = instance.ProgrammaticUrl;
                parameters.First(p => p.ParameterName == "@ForceFullScreen").Value = instance.ForceFullScreen;
                parameters.First(p => p.ParameterName == "@PlayExternalFileAsDesign").Value = instance.PlayExternalFileAsDesign;
                parameters.First(p => p.ParameterName == "@ExternalAdditionalFilesExpirationDelayInMin").Value = instance.ExternalAdditionalFilesExpirationDelayInMin;
                parameters.First(p => p.ParameterName == "@ExternalAdditionalFilesRefreshRateInMin").Value = instance.ExternalAdditionalFilesRefreshRateInMin;
                parameters.First(p => p.ParameterName == "@ExternalAdditionalFileAsDesignNamePattern").Value = instance.ExternalAdditionalFileAsDesignNamePattern;
                parameters.First(p => p.ParameterName == "@MediaType").Value = instance.MediaType;
                parameters.First(p => p.ParameterName == "@SkipSpotIfEmptyVast").Value = instance.SkipSpotIfEmptyVast;
                // Serialized the same way as in FillParameters.
                parameters.First(p => p.ParameterName == "@Attributes").Value = SerializeAttributes(instance.Attributes, TableName);
                parameters.First(p => p.ParameterName == "@MustRespectAspectRatio").Value = instance.MustRespectAspectRatio;
                parameters.First(p => p.ParameterName == "@ExternalAdditionalFilesProtocol").Value = instance.ExternalAdditionalFilesProtocol;
            };

            /// <summary>
            /// Static field initializers, Columns and the empty cache among them, run before this
            /// body. The body runs before the first use of any static member, Read included, so
            /// SelectSql and the cache are built before any row is read.
            /// </summary>
            static DesignDataObject()
            {
                if (SelectColumnCache.Count == 0)
                {
                    // The ref arguments let the base helper fill the shared cache and assign
                    // SelectSql directly.
                    PopulateSelectCache(Columns, TableName, ref SelectColumnCache, ref SelectSql);
                }
            }

            #endregion
        }
        #endregion
    }
}
