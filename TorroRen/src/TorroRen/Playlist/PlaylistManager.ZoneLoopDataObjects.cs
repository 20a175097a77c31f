/*
 * Finishes the zone loop mapper by filling its column-position cache, and adds mappers for zone
 * loop spots and design events built the same way. Each mapper keeps a static Columns array and a
 * name-to-position dictionary filled by its static constructor. Read copies a record into an array
 * of that size and takes each property out by position, so its select text must list the columns
 * in Columns order. Writes go through UpdateSql, an insert or replace statement:
 * GenerateParameters has the IDalc create one typed parameter per column, and FillParameters then
 * sets their values from an instance by name.
 */
namespace TorroRen.Playlist
{
    using Agatha.Common;
    using Elnero.Playback.Client.Shared.DataAccess;
    using Elnero.Playback.Client.Shared.Extensions;
    using TorroRen.Playlist.Interfaces;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Xml.Serialization;

    public partial class PlaylistManager : IPlaylistManager, IDisposable
    {
        private partial class ZoneLoopDataObject : BaseDataObject
        {
            /// <summary>
            /// Fills the ZoneLoopDataObject cache declared in the other part of this partial class,
            /// mapping each name to its index in Columns, e.g. ZoneID to 1. It runs before any
            /// static member is first used, so Read always sees a full cache. A duplicate name
            /// would make Add throw and the type fail to initialize.
            /// </summary>
            static ZoneLoopDataObject()
            {
                for (int i = 0; i <= Columns.Length - 1; i++) SelectColumnCache.Add(Columns[i], i);
            }

        }
        /// <summary>
        /// Maps CoreZoneLoopSpots rows, loaded for one loop through SelectSqlByLoop and written
        /// through UpdateSql.
        /// </summary>
        private class ZoneLoopSpotDataObject : BaseDataObject
        {
            /// <summary>
            /// Maps a column name to its position, e.g. BookingID to 2 and IsBumpableByProgrammatic
            /// to 12. It is filled by the static constructor at the end of this class.
            /// </summary>
            private static readonly Dictionary<string, int> SelectColumnCache = new Dictionary<string, int>();
            private static readonly string[] Columns =
            {
                "ZoneLoopSpotID",
                "ZoneLoopID",
                "BookingID",
                "BundleID",
                "LengthS",
                "Start",
                "End",
                "PlayOrder",
                "Saturation",
                "FollowedByBookingID",
                "ChannelOrder",
                "SeparationCategoryIDs",
                "IsBumpableByProgrammatic"
            };

            private const string TableName = "CoreZoneLoopSpots";

            internal static string SelectSqlByLoop = @"select ZoneLoopSpotID, ZoneLoopID, BookingID, BundleID, LengthS, Start, End, PlayOrder, Saturation, FollowedByBookingID, ChannelOrder, SeparationCategoryIDs, IsBumpableByProgrammatic
                                                        from CoreZoneLoopSpots
                                                        where ZoneLoopID = @ZoneLoopID";

            /// <summary>
            /// Insert or replace, so a row that conflicts on a unique or primary key is replaced
            /// rather than causing an error. The thirteen @ names are the ones GenerateParameters
            /// creates.
            /// </summary>
            internal static string UpdateSql = @"insert or replace into CoreZoneLoopSpots (
                                                    ZoneLoopSpotID, ZoneLoopID, BookingID, BundleID, LengthS, Start, End, PlayOrder, Saturation, FollowedByBookingID, ChannelOrder, SeparationCategoryIDs, IsBumpableByProgrammatic ) values (
                                                    @ZoneLoopSpotID, @ZoneLoopID, @BookingID, @BundleID, @LengthS, @Start, @End, @PlayOrder, @Saturation, @FollowedByBookingID, @ChannelOrder, @SeparationCategoryIDs, @IsBumpableByProgrammatic )";

            /// <summary>
            /// BookingID and FollowedByBookingID are the only nullable reads (Guid?). Saturation is
            /// read as float, and the remaining columns as non-nullable Guid, int, long, string or
            /// bool.
            /// </summary>
            internal static readonly Func<IDataRecord, ZoneLoopSpotDataObject> Read = record =>
            {
                var data = new object[SelectColumnCache.Count];
                record.GetValues(data);
                var result = new ZoneLoopSpotDataObject
                {
                    ZoneLoopSpotID = data.GetValue<Guid>(SelectColumnCache["ZoneLoopSpotID"]),
                    ZoneLoopID = data.GetValue<Guid>(SelectColumnCache["ZoneLoopID"]),
                    BookingID = data.GetValue<Guid?>(SelectColumnCache["BookingID"]),
                    BundleID = data.GetValue<Guid>(SelectColumnCache["BundleID"]),
                    LengthS = data.GetValue<int>(SelectColumnCache["LengthS"]),
                    Start = data.GetValue<long>(SelectColumnCache["Start"]),
                    End = data.GetValue<long>(SelectColumnCache["End"]),
                    PlayOrder = data.GetValue<int>(SelectColumnCache["PlayOrder"]),
                    Saturation = data.GetValue<float>(SelectColumnCache["Saturation"]),
                    FollowedByBookingID = data.GetValue<Guid?>(SelectColumnCache["FollowedByBookingID"]),
                    ChannelOrder = data.GetValue<int>(SelectColumnCache["ChannelOrder"]),
                    SeparationCategoryIDs = data.GetValue<string>(SelectColumnCache["SeparationCategoryIDs"]),
                    IsBumpableByProgrammatic =
                        data.GetValue<bool>(SelectColumnCache["IsBumpableByProgrammatic"])
                };
                return result;
            };

            public static readonly Func<ZoneLoopSpotDataObject, IDalc, IEnumerable<IDbDataParameter>> GenerateParameters =
                (instance, dalc) => new List<IDbDataParameter>
                {
                    dalc.CreateInParameter("@ZoneLoopSpotID", DbType.Guid),
                    dalc.CreateInParameter("@ZoneLoopID", DbType.Guid),
                    dalc.CreateInParameter("@BookingID", DbType.Guid),
                    dalc.CreateInParameter("@BundleID", DbType.Guid),
                    dalc.CreateInParameter("@LengthS", DbType.Int32),
                    dalc.CreateInParameter("@Start", DbType.Int64),
                    dalc.CreateInParameter("@End", DbType.Int64),
                    dalc.CreateInParameter("@PlayOrder", DbType.Int32),
                    dalc.CreateInParameter("@Saturation", DbType.Single),
                    dalc.CreateInParameter("@FollowedByBookingID", DbType.Guid),
                    dalc.CreateInParameter("@ChannelOrder", DbType.Int32),
                    dalc.CreateInParameter("@SeparationCategoryIDs", DbType.String),
                    dalc.CreateInParameter("@IsBumpableByProgrammatic", DbType.Boolean)
                };

            /// <summary>
            /// Copies values in by name; a null BookingID or FollowedByBookingID boxes to a null
            /// reference in Value. First throws if a name used here was not created by
            /// GenerateParameters.
            /// </summary>
            public static readonly Action<ZoneLoopSpotDataObject, IList<IDbDataParameter>> FillParameters =
                (instance, parameters) =>
                {
                    (parameters.First(p => p.ParameterName == "@ZoneLoopSpotID")).Value = instance.ZoneLoopSpotID;
                    (parameters.First(p => p.ParameterName == "@ZoneLoopID")).Value = instance.ZoneLoopID;
                    (parameters.First(p => p.ParameterName == "@BookingID")).Value = instance.BookingID;
                    (parameters.First(p => p.ParameterName == "@BundleID")).Value = instance.BundleID;
                    (parameters.First(p => p.ParameterName == "@LengthS")).Value = instance.LengthS;
                    (parameters.First(p => p.ParameterName == "@Start")).Value = instance.Start;
                    (parameters.First(p => p.ParameterName == "@End")).Value = instance.End;
                    (parameters.First(p => p.ParameterName == "@PlayOrder")).Value = instance.PlayOrder;
                    (parameters.First(p => p.ParameterName == "@Saturation")).Value = instance.Saturation;
                    (parameters.First(p => p.ParameterName == "@FollowedByBookingID")).Value =
                        instance.FollowedByBookingID;
                    (parameters.First(p => p.ParameterName == "@ChannelOrder")).Value = instance.ChannelOrder;
                    (parameters.First(p => p.ParameterName == "@SeparationCategoryIDs")).Value =
                        instance.SeparationCategoryIDs;
                    (parameters.First(p => p.ParameterName == "@IsBumpableByProgrammatic")).Value =
                        instance.IsBumpableByProgrammatic;
                };

            internal Guid ZoneLoopSpotID { get; set; }
            internal Guid ZoneLoopID { get; set; }
            internal Guid? BookingID { get; set; }
            internal Guid BundleID { get; set; }
            internal int LengthS { get; set; }
            internal long Start { get; set; }
            internal long End { get; set; }
            internal int PlayOrder { get; set; }
            internal float Saturation { get; set; }
            internal Guid? FollowedByBookingID { get; set; }
            internal int ChannelOrder { get; set; }
            internal string SeparationCategoryIDs { get; set; }
            internal bool IsBumpableByProgrammatic { get; set; }

            /// <summary>
            /// Declared after the fields, but like any static constructor it runs after all static
            /// field initializers, so Columns is set when the loop runs.
            /// </summary>
            static ZoneLoopSpotDataObject()
            {
                for (int i = 0; i <= Columns.Length - 1; i++) SelectColumnCache.Add(Columns[i], i);
            }

        }
        private partial class DesignEventDataObject : BaseDataObject
        {
            /// <summary>
            /// Maps a column name to its position, e.g. DesignEventID to 0 and Params to 4.
            /// </summary>
            private static readonly Dictionary<string, int> SelectColumnCache = new Dictionary<string, int>();
            private static readonly string[] Columns =
            {
                "DesignEventID",
                "DesignID",
                "TriggerCode",
                "ActionCode",
                "Params",
            };

            private const string TableName = "CoreDesignEvents";

            /// <summary>
            /// Built from Columns, giving "select
            /// DesignEventID,DesignID,TriggerCode,ActionCode,Params from CoreDesignEvents". There
            /// is no where clause, so every row of the table is read. Columns must stay declared
            /// above this line because static field initializers run in textual order.
            /// </summary>
            internal static readonly string SelectSql = $"select {string.Join(",", Columns)} from {TableName}";

            /// <summary>
            /// Written out by hand, unlike SelectSql; its column names and @ names match Columns
            /// and GenerateParameters.
            /// </summary>
            internal static string UpdateSql = @"insert or replace into CoreDesignEvents (
                                                    DesignEventID, DesignID, TriggerCode, ActionCode, Params ) values (
                                                    @DesignEventID, @DesignID, @TriggerCode, @ActionCode, @Params )";

            /// <summary>
            /// Reads the two Guid columns and the three string columns at their cached positions;
            /// Params is kept as a raw string here.
            /// </summary>
            internal static readonly Func<IDataRecord, DesignEventDataObject> Read = record =>
            {
                var data = new object[SelectColumnCache.Count];
                record.GetValues(data);
                var result = new DesignEventDataObject
                {
                    DesignEventID = data.GetValue<Guid>(SelectColumnCache["DesignEventID"]),
                    DesignID = data.GetValue<Guid>(SelectColumnCache["DesignID"]),
                    TriggerCode = data.GetValue<string>(SelectColumnCache["TriggerCode"]),
                    ActionCode = data.GetValue<string>(SelectColumnCache["ActionCode"]),
                    Params = data.GetValue<string>(SelectColumnCache["Params"]),
                };
                return result;
            };

            /// <summary>
            /// Creates five parameters, one per column. The instance argument is not read; only the
            /// IDalc creates them.
            /// </summary>
            public static readonly Func<DesignEventDataObject, IDalc, IEnumerable<IDbDataParameter>> GenerateParameters =
                (instance, dalc) => new List<IDbDataParameter>
                {
                    dalc.CreateInParameter("@DesignEventID", DbType.Guid),
                    dalc.CreateInParameter("@DesignID", DbType.Guid),
                    dalc.CreateInParameter("@TriggerCode", DbType.String),
                    dalc.CreateInParameter("@ActionCode", DbType.String),
                    dalc.CreateInParameter("@Params", DbType.String),
                };

            /// <summary>
            /// Sets each value by exact parameter name, so the order of the list does not matter,
            /// but First throws for any missing name.
            /// </summary>
            public static readonly Action<DesignEventDataObject, IList<IDbDataParameter>> FillParameters =
                (instance, parameters) =>
                {
                    (parameters.First(p => p.ParameterName == "@DesignEventID")).Value = instance.DesignEventID;
                    (parameters.First(p => p.ParameterName == "@DesignID")).Value = instance.DesignID;
                    (parameters.First(p => p.ParameterName == "@TriggerCode")).Value = instance.TriggerCode;
                    (parameters.First(p => p.ParameterName == "@ActionCode")).Value = instance.ActionCode;
                    (parameters.First(p => p.ParameterName == "@Params")).Value = instance.Params;
                };

            internal Guid DesignEventID { get; set; }
            internal Guid DesignID { get; set; }
            internal string TriggerCode { get; set; }
            internal string ActionCode { get; set; }
            internal string Params { get; set; }

            /// <summary>
            /// Runs once before first use and maps each name to its index in Columns, so Read finds
            /// all five names.
            /// </summary>
            static DesignEventDataObject()
            {
                for (int i = 0; i <= Columns.Length - 1; i++) SelectColumnCache.Add(Columns[i], i);
            }

        }
    }
}
