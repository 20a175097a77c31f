/*
 * Stores dynamic content layout definitions and their binary values in a local database through an
 * IDalc data-access layer. Layout rows go to CoreDynamicContent through the nested
 * DynamicContentDataObject, which maps the playlist model objects to SQL parameters and maps
 * records back. Raw values go to CoreDynamicContentValue through DynamicContentValueDataObject.
 * The instance Save replaces all unlocked layout rows inside its own transaction. The static Save
 * writes rows marked as locked by a provider key into a transaction the caller supplies, so those
 * rows survive later instance saves. CleanupUnusedData removes values that no layout row or design
 * condition refers to, and layout and value access use separate locks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using Elnero.Playback.Client.Shared.DataAccess;
using Elnero.Playback.Client.Shared.Extensions;
using Elnero.Playback.Client.Shared.Logging;
using Hyena;
using TorroRen.ServiceStack;
using TorroRen.Playlist.Models;
using System.Reflection;

namespace Player.Core.Services.DynamicContent
{
    /// <summary>
    /// Fixed GUID identifiers for the kinds of dynamic content. Because they are static readonly
    /// fields rather than constants, they can be compared with == but cannot be used as case labels
    /// in a switch statement.
    /// </summary>
    public static class DynamicContentType
    {
        public static readonly Guid Text = new Guid("3BA84CF5-C708-4B83-AF00-3AF3AC50C106");
        public static readonly Guid DateTime = new Guid("5A75833E-F6DA-4EFE-B51F-699633C149DE");
        public static readonly Guid XML = new Guid("3700BEE6-6615-46B5-9346-9FACB8BA3915");
        public static readonly Guid HTML = new Guid("8520170C-BD4D-48AF-A922-6D1C21488266");
        public static readonly Guid Image = new Guid("6BA804D8-6FB2-4389-AED6-D8F47B9A3063");
        public static readonly Guid Countdown = new Guid("99AE20F4-89D9-454C-899A-0ED3B410DFF6");
        public static readonly Guid XMLImage = new Guid("CC35DE87-F2A3-4E45-BEFD-794EFC93B747");
    }

    /// <summary>
    /// The per-instance locks guard only the instance methods. The static Load and Save members
    /// take no lock and rely on the dalc and transaction the caller passes in.
    /// </summary>
    class DynamicContentManager
    {
        /// <summary>
        /// Logger keyed to the declaring type, which is found through reflection when the type is
        /// initialized.
        /// </summary>
        private static readonly ILogger _logger = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Serializes the instance Save so that two full replacements of the layout table cannot
        /// interleave their delete and insert steps. It is protected, so derived types can share
        /// the same lock.
        /// </summary>
        protected readonly object SyncRoot = new object();

        /// <summary>
        /// Replaces every unlocked layout row with the given list in one transaction. Rows written
        /// with a provider key have Locked set to true, so the delete does not match them and they
        /// remain. An empty list is valid: the delete still runs and leaves only the locked rows.
        /// </summary>
        internal void Save(List<TorroRen.Common.DynamicContent> dynamicContents)
        {
            lock (SyncRoot)
            {
                using (var dalc = ServiceManager.DatabaseService.CreateDalc())
                {
                    IDbTransaction txn = null;
                    try
                    {
                        // Times the whole delete-and-insert so that the debug log reports its
                        // duration in milliseconds.
                        var stopwatch = new Stopwatch();
                        stopwatch.Start();
                        txn = dalc.StartTransaction();
                        dalc.Execute("delete from CoreDynamicContent where Locked = @Locked",
                            new List<IDbDataParameter>
                            {
                                dalc.CreateInParameter("@Locked", DbType.Boolean, false),
                            });

                        // The insert is skipped for an empty list, but the commit below still
                        // runs, so the delete takes effect.
                        if (dynamicContents.Any())
                        {
                            // Each item becomes a data object built with the parameterless
                            // constructor, so Locked stays false and FillParameters writes DBNull
                            // for LockedBy. UpdateSql is an SQLite insert or replace, so an
                            // existing row that conflicts on a unique key is deleted and replaced
                            // by this unlocked one.
                            dalc.Update(txn, DynamicContentDataObject.UpdateSql,
                                    dynamicContents.Select(dc => new DynamicContentDataObject
                                        {
                                            DynamicContentID = dc.DynamicContentID,
                                            DesignID = dc.DesignID,
                                            DynamicContentTypeID = dc.DynamicContentTypeID,
                                            Link = dc.Link,
                                            Properties = dc.Properties,
                                            X = dc.X,
                                            Y = dc.Y,
                                            Width = dc.Width,
                                            Height = dc.Height,
                                            BgColor = dc.BgColor,
                                            FgColor = dc.FgColor,
                                            BgFilled = dc.BgFilled,
                                            IsDynamicallyResized = dc.IsDynamicallyResized,
                                            FontFamily = dc.FontFamily,
                                            FontSize = dc.FontSize,
                                            Bold = dc.Bold,
                                            Italic = dc.Italic,
                                            HztlAlign = dc.HztlAlign,
                                        }), 
                                    DynamicContentDataObject.GenerateParameters,
                                    DynamicContentDataObject.FillParameters);
                        }
                        // Commits only after both the delete and the inserts have succeeded, so
                        // they take effect together.
                        dalc.CommitTransaction(txn);

                        stopwatch.Stop();
                        _logger.DebugFormat("Saved zone loop spots in [{0}]ms.", stopwatch.ElapsedMilliseconds);
                        stopwatch.Reset();
                    }
                    catch
                    {
                        // Any failure in the delete, the insert or the commit rolls the
                        // transaction back. The bare throw then rethrows the original exception
                        // with its stack trace intact, so callers see the failure and the earlier
                        // rows stay in place.
                        dalc.RollbackTransaction(txn);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Maps every CoreDynamicContent row to a playlist DynamicContent model through
        /// DynamicContentDataObject.Read. SelectSql also reads Locked and LockedBy, but Read does
        /// not copy them, so loaded items carry no lock state. No lock is taken, and the caller
        /// owns the dalc.
        /// </summary>
        internal static readonly Func<IDalc, IEnumerable<TorroRen.Playlist.Interfaces.IDynamicContent>> Load =
            dalc => dalc.Query(DynamicContentDataObject.SelectSql,
                        DynamicContentDataObject.Read)
                        .Select(dc => new TorroRen.Playlist.Models.DynamicContent
                        {
                            BgColor = dc.BgColor,
                            BgFilled = dc.BgFilled,
                            Bold = dc.Bold,
                            DesignID = dc.DesignID,
                            DynamicContentID = dc.DynamicContentID,
                            DynamicContentTypeID = dc.DynamicContentTypeID,
                            FgColor = dc.FgColor,
                            FontFamily = dc.FontFamily,
                            FontSize = dc.FontSize,
                            Height = dc.Height,
                            HztlAlign = dc.HztlAlign,
                            IsDynamicallyResized = dc.IsDynamicallyResized,
                            Italic = dc.Italic,
                            Link = dc.Link,
                            Properties = dc.Properties,
                            Width = dc.Width,
                            X = dc.X,
                            Y = dc.Y
                        })
                        .Cast<TorroRen.Playlist.Interfaces.IDynamicContent>();

        /// <summary>
        /// Writes the given items as locked rows owned by providerKey, inside a transaction the
        /// caller opened and will commit or roll back. It deletes nothing first, so existing rows
        /// stay unless the insert or replace overwrites them. An empty list returns before any
        /// database call.
        /// </summary>
        internal static void Save(IDalc dalc, IDbTransaction txn, IList<TorroRen.Playlist.Models.DynamicContent> dynamicContents, Guid providerKey)
        {
            if (!dynamicContents.Any())
            {
                return;
            }

            dalc.Update(txn, DynamicContentDataObject.UpdateSql,
                    dynamicContents.Select(dc => new DynamicContentDataObject(providerKey)
                        {
                            DynamicContentID = dc.DynamicContentID,
                            DesignID = dc.DesignID,
                            DynamicContentTypeID = dc.DynamicContentTypeID,
                            Link = dc.Link,
                            Properties = dc.Properties,
                            X = dc.X,
                            Y = dc.Y,
                            Width = dc.Width,
                            Height = dc.Height,
                            BgColor = dc.BgColor,
                            FgColor = dc.FgColor,
                            BgFilled = dc.BgFilled,
                            IsDynamicallyResized = dc.IsDynamicallyResized,
                            FontFamily = dc.FontFamily,
                            FontSize = dc.FontSize,
                            Bold = dc.Bold,
                            Italic = dc.Italic,
                            HztlAlign = dc.HztlAlign
                        }),
                    DynamicContentDataObject.GenerateParameters,
                    DynamicContentDataObject.FillParameters);
        }

        /// <summary>
        /// Deletes value rows whose DynamicContentID matches neither a layout row nor a
        /// DesignConditionID in CoreDesignCondition. Values keyed by a design condition are
        /// therefore kept even when no layout row has that ID. This method takes neither lock.
        /// </summary>
        internal void CleanupUnusedData()
        {
            using (var dalc = ServiceManager.DatabaseService.CreateDalc())
            {
                dalc.Execute(@"delete from CoreDynamicContentValue 
                                where DynamicContentID not in (select DynamicContentID from CoreDynamicContent) 
                                    and DynamicContentID not in (select DesignConditionID from CoreDesignCondition);");
            }
        }

        /// <summary>
        /// Separate lock for the value table, so value reads and writes do not wait on a layout
        /// Save that holds SyncRoot.
        /// </summary>
        private readonly object SyncRootValue = new object();

        /// <summary>
        /// Returns the stored bytes for one content ID, or null when no value row exists.
        /// Guid.Empty is rejected with ArgumentException before any database access.
        /// </summary>
        public byte[] LoadValue(Guid dynamicContentID)
        {
            if (dynamicContentID == Guid.Empty) throw new ArgumentException("dynamicContentID cannot be empty");

            byte[] result = null;
            lock (SyncRootValue)
            {
                using (var dalc = ServiceManager.DatabaseService.CreateDalc())
                {
                    // FirstOrDefault takes the first matching row. The TimeUtc column is read and
                    // converted, but only Value is returned.
                    var record = dalc.Query("select DynamicContentID, Value, TimeUtc from CoreDynamicContentValue where DynamicContentID = @DynamicContentID",
                        dalc.CreateInParameter("@DynamicContentID", DbType.Guid, dynamicContentID).AsEnumerable(),
                        DynamicContentValueDataObject.Read)
                        .FirstOrDefault();
                    if (record != null)
                    {
                        result = record.Value;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Stores the value with the current UTC time, replacing any earlier value row for the same
        /// key through insert or replace. An empty ID or a null array is rejected, but an empty
        /// array is accepted and stored.
        /// </summary>
        public void SaveValue(Guid dynamicContentID, byte[] value)
        {
            if (dynamicContentID == Guid.Empty) throw new ArgumentException("dynamicContentID cannot be empty");
            if (value == null) throw new ArgumentNullException("value");

            lock (SyncRootValue)
            {
                using (var dalc = ServiceManager.DatabaseService.CreateDalc())
                {
                    dalc.Update(DynamicContentValueDataObject.UpdateSql, new DynamicContentValueDataObject{ DynamicContentID = dynamicContentID, Value = value, TimeUtc = DateTime.UtcNow }.AsEnumerable(),
                        DynamicContentValueDataObject.GenerateParameters,
                        DynamicContentValueDataObject.FillParameters);
                }
            }
        }

        #region Nested Type: DynamicContentDataObject

        /// <summary>
        /// Row shape of CoreDynamicContent, together with the static SQL text and the delegates
        /// that IDalc uses to bind parameters and read records.
        /// </summary>
        class DynamicContentDataObject : BaseDataObject
        {
            public const string TableName = "CoreDynamicContent";

            internal Guid DynamicContentID { get; set; }

            internal Guid DesignID { get; set; }

            internal Guid DynamicContentTypeID { get; set; }

            internal string Link { get; set; }

            internal string Properties { get; set; }

            internal int X { get; set; }

            internal int Y { get; set; }

            internal int Width { get; set; }

            internal int Height { get; set; }

            internal string BgColor { get; set; }

            internal string FgColor { get; set; }

            internal bool BgFilled { get; set; }

            internal bool IsDynamicallyResized { get; set; }

            internal string FontFamily { get; set; }

            internal int FontSize { get; set; }

            internal bool Bold { get; set; }

            internal bool Italic { get; set; }

            internal string HztlAlign { get; set; }

            /// <summary>
            /// Getter-only, so it can be set only in a constructor. It is false unless the
            /// providerKey constructor is used.
            /// </summary>
            bool Locked { get; }

            /// <summary>
            /// Holds a meaningful value only when Locked is true; otherwise FillParameters writes
            /// DBNull in its place.
            /// </summary>
            Guid LockedBy { get; }

            public DynamicContentDataObject() { }

            public DynamicContentDataObject(Guid providerKey)
            {
                Locked = true;
                LockedBy = providerKey;
            }

            /// <summary>
            /// Has no WHERE clause, so Load returns locked and unlocked rows alike.
            /// </summary>
            internal static readonly string SelectSql = @"select DynamicContentID, DesignID, DynamicContentTypeID, Link, Properties, X, Y, Width, Height, BgColor, FgColor, BgFilled, FontFamily, FontSize, Bold, Italic, HztlAlign, IsDynamicallyResized, Locked, LockedBy from CoreDynamicContent";

            /// <summary>
            /// SQLite insert or replace: a row that conflicts on a unique key is removed and this
            /// one is inserted in its place. Every @ name here must match a parameter built by
            /// GenerateParameters.
            /// </summary>
            internal static readonly string UpdateSql = @"insert or replace into CoreDynamicContent (
                                                           DynamicContentID, DesignID, DynamicContentTypeID, Link, Properties, X, Y, Width, Height, BgColor, FgColor, BgFilled, FontFamily, FontSize, Bold, Italic, HztlAlign, IsDynamicallyResized, Locked, LockedBy ) values (
                                                           @DynamicContentID, @DesignID, @DynamicContentTypeID, @Link, @Properties, @X, @Y, @Width, @Height, @BgColor, @FgColor, @BgFilled, @FontFamily, @FontSize, @Bold, @Italic, @HztlAlign, @IsDynamicallyResized, @Locked, @LockedBy )";

            /// <summary>
            /// Builds the object with the parameterless constructor, so Locked and LockedBy keep
            /// their defaults whatever the row holds.
            /// </summary>
            internal static readonly Func<IDataRecord, DynamicContentDataObject> Read = record =>
                new DynamicContentDataObject
                {
                    DynamicContentID = record.GetValue<Guid>("DynamicContentID"),
                    DesignID = record.GetValue<Guid>("DesignID"),
                    DynamicContentTypeID = record.GetValue<Guid>("DynamicContentTypeID"),
                    Link = record.GetValue<string>("Link"),
                    Properties = record.GetValue<string>("Properties"),
                    X = record.GetValue<int>("X"),
                    Y = record.GetValue<int>("Y"),
                    Width = record.GetValue<int>("Width"),
                    Height = record.GetValue<int>("Height"),
                    BgColor = record.GetValue<string>("BgColor"),
                    FgColor = record.GetValue<string>("FgColor"),
                    BgFilled = record.GetValue<bool>("BgFilled"),
                    FontFamily = record.GetValue<string>("FontFamily"),
                    FontSize = record.GetValue<int>("FontSize"),
                    Bold = record.GetValue<bool>("Bold"),
                    Italic = record.GetValue<bool>("Italic"),
                    HztlAlign = record.GetValue<string>("HztlAlign"),
                    IsDynamicallyResized = record.GetValue<bool>("IsDynamicallyResized"),
                };

            /// <summary>
            /// Creates one typed parameter per UpdateSql placeholder, without values.
            /// FillParameters assigns the values by name, so the names here, in FillParameters and
            /// in UpdateSql must all agree.
            /// </summary>
            public static Func<DynamicContentDataObject, IDalc, IEnumerable<IDbDataParameter>> GenerateParameters =
                (instance, dalc) => new List<IDbDataParameter>
                {
                    dalc.CreateInParameter("@DynamicContentID", DbType.Guid),
                    dalc.CreateInParameter("@DesignID", DbType.Guid),
                    dalc.CreateInParameter("@DynamicContentTypeID", DbType.Guid),
                    dalc.CreateInParameter("@Link", DbType.String),
                    dalc.CreateInParameter("@Properties", DbType.String),
                    dalc.CreateInParameter("@X", DbType.Int32),
                    dalc.CreateInParameter("@Y", DbType.Int32),
                    dalc.CreateInParameter("@Width", DbType.Int32),
                    dalc.CreateInParameter("@Height", DbType.Int32),
                    dalc.CreateInParameter("@BgColor", DbType.String),
                    dalc.CreateInParameter("@FgColor", DbType.String),
                    dalc.CreateInParameter("@BgFilled", DbType.Boolean),
                    dalc.CreateInParameter("@FontFamily", DbType.String),
                    dalc.CreateInParameter("@FontSize", DbType.Int32),
                    dalc.CreateInParameter("@Bold", DbType.Boolean),
                    dalc.CreateInParameter("@Italic", DbType.Boolean),
                    dalc.CreateInParameter("@HztlAlign", DbType.String),
                    dalc.CreateInParameter("@IsDynamicallyResized", DbType.Boolean),
                    dalc.CreateInParameter("@Locked", DbType.Boolean),
                    dalc.CreateInParameter("@LockedBy", DbType.Guid),
                };

            /// <summary>
            /// Looks up each parameter by name with First, which throws InvalidOperationException
            /// if GenerateParameters did not create that name. Null strings are assigned as they
            /// are.
            /// </summary>
            public static Action<DynamicContentDataObject, IList<IDbDataParameter>> FillParameters =
                (instance, parameters) =>
                    {
                        parameters.First(p => p.ParameterName == "@DynamicContentID").Value = instance.DynamicContentID;
                        parameters.First(p => p.ParameterName == "@DesignID").Value = instance.DesignID;
                        parameters.First(p => p.ParameterName == "@DynamicContentTypeID").Value = instance.DynamicContentTypeID;
                        parameters.First(p => p.ParameterName == "@Link").Value = instance.Link;
                        parameters.First(p => p.ParameterName == "@Properties").Value = instance.Properties;
                        parameters.First(p => p.ParameterName == "@X").Value = instance.X;
                        parameters.First(p => p.ParameterName == "@Y").Value = instance.Y;
                        parameters.First(p => p.ParameterName == "@Width").Value = instance.Width;
                        parameters.First(p => p.ParameterName == "@Height").Value = instance.Height;
                        parameters.First(p => p.ParameterName == "@BgColor").Value = instance.BgColor;
                        parameters.First(p => p.ParameterName == "@FgColor").Value = instance.FgColor;
                        parameters.First(p => p.ParameterName == "@BgFilled").Value = instance.BgFilled;
                        parameters.First(p => p.ParameterName == "@FontFamily").Value = instance.FontFamily;
                        parameters.First(p => p.ParameterName == "@FontSize").Value = instance.FontSize;
                        parameters.First(p => p.ParameterName == "@Bold").Value = instance.Bold;
                        parameters.First(p => p.ParameterName == "@Italic").Value = instance.Italic;
                        parameters.First(p => p.ParameterName == "@HztlAlign").Value = instance.HztlAlign;
                        parameters.First(p => p.ParameterName == "@IsDynamicallyResized").Value = instance.IsDynamicallyResized;
                        parameters.First(p => p.ParameterName == "@Locked").Value = instance.Locked;
                        // The cast to object lets the conditional mix a Guid with DBNull. When
                        // Locked is false, as in the instance Save, LockedBy is stored as SQL NULL
                        // rather than as Guid.Empty.
                        parameters.First(p => p.ParameterName == "@LockedBy").Value = instance.Locked ? (object)instance.LockedBy : DBNull.Value;
                    };
        }

        #endregion

        #region Nested Type: DynamicContentValueDataObject

        /// <summary>
        /// Row shape of CoreDynamicContentValue: one opaque byte array per content ID, plus the
        /// time it was written.
        /// </summary>
        internal class DynamicContentValueDataObject
        {
            public const string TableName = "CoreDynamicContentValue";

            internal Guid DynamicContentID { get; set; }

            internal byte[] Value { get; set; }

            internal DateTime TimeUtc { get; set; }

            public DynamicContentValueDataObject() { }

            /// <summary>
            /// As with the layout table, insert or replace keeps one row per conflicting key, so
            /// SaveValue overwrites an existing value rather than adding another.
            /// </summary>
            internal static string UpdateSql = @"insert or replace into CoreDynamicContentValue (
                                                  DynamicContentID, Value, TimeUtc ) values (
                                                  @DynamicContentID, @Value, @TimeUtc )";

            /// <summary>
            /// TimeUtc is stored as an Int64 and turned back into a DateTime with Hyena's
            /// DateTimeUtil.FromTimeT, which reverses the FromDateTime call in FillParameters.
            /// </summary>
            internal static Func<IDataRecord, DynamicContentValueDataObject> Read = record =>
                new DynamicContentValueDataObject
                {
                    DynamicContentID = record.GetValue<Guid>("DynamicContentID"),
                    Value = record.GetValue<byte[]>("Value"),
                    TimeUtc = DateTimeUtil.FromTimeT(record.GetValue<long>("TimeUtc")),
                };

            public static Func<DynamicContentValueDataObject, IDalc, IEnumerable<IDbDataParameter>> GenerateParameters =
                (instance, dalc) => new List<IDbDataParameter>
                {
                    dalc.CreateInParameter("@DynamicContentID", DbType.Guid),
                    dalc.CreateInParameter("@Value", DbType.Binary),
                    dalc.CreateInParameter("@TimeUtc", DbType.Int64),
                };

            public static Action<DynamicContentValueDataObject, IList<IDbDataParameter>> FillParameters =
                (instance, parameters) =>
                    {
                        parameters.First(p => p.ParameterName == "@DynamicContentID").Value = instance.DynamicContentID;
                        parameters.First(p => p.ParameterName == "@Value").Value = instance.Value;
                        // Converts the DateTime to the integer form that matches the Int64
                        // parameter declared in GenerateParameters.
                        parameters.First(p => p.ParameterName == "@TimeUtc").Value = DateTimeUtil.FromDateTime(instance.TimeUtc);
                    };
        }

        #endregion
    }
}
