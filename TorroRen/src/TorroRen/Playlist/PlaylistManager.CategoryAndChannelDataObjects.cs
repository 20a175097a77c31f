/*
 * Maps rows of two tables to in-memory records inside the playlist manager: rows linking a design
 * to a content category, and rows giving a channel's order and duration within a zone loop. Each
 * record type keeps a static map from column name to ordinal, filled once in its static
 * constructor. Its Read delegate uses that map to pull typed values from a data record. Writing
 * takes two steps: GenerateParameters builds typed, empty parameters through the IDalc for
 * UpdateSql, then FillParameters copies one instance's values into them by name. The same
 * parameter list can therefore be refilled for each row.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Elnero.Playback.Client.Shared.DataAccess;
using Elnero.Playback.Client.Shared.Extensions;
using TorroRen.Playlist.Interfaces;

#endregion

namespace TorroRen.Playlist
{
    public partial class PlaylistManager : IPlaylistManager, IDisposable
    {
        #region Helper classes

        private partial class DesignEventDataObject : BaseDataObject
        {
        }

        /// <summary>
        /// Record for one row of CoreDesignContentCategories, tying a DesignID to a
        /// ContentCategoryID under its own DesignContentCategoryID; its select statement and column
        /// map are produced by PopulateSelectCache.
        /// </summary>
        private class DesignContentCategoryDataObject : BaseDataObject
        {
            /// <summary>
            /// Column name to position in the selected row; Read sizes its value buffer from this
            /// count, so the map must be filled before any row is read.
            /// </summary>
            private static readonly Dictionary<string, int> SelectColumnCache = new Dictionary<string, int>();
            /// <summary>
            /// Names handed with TableName to PopulateSelectCache, which receives the column map
            /// and SelectSql by ref so it can set them.
            /// </summary>
            private static readonly string[] Columns = new[]
                                                       {
                                                           "DesignContentCategoryID",
                                                           "DesignID",
                                                           "ContentCategoryID",
                                                       };

            private const string TableName = "CoreDesignContentCategories";

            /// <summary>
            /// Readonly, yet assigned in the static constructor through a ref argument, which C#
            /// permits only inside that constructor.
            /// </summary>
            internal static readonly string SelectSql;

            internal Guid DesignContentCategoryID { get; set; }
            internal Guid DesignID { get; set; }
            internal Guid ContentCategoryID { get; set; }

            /// <summary>
            /// insert or replace overwrites a row that clashes on a unique or primary key instead
            /// of failing, so saving the same link twice leaves a single row.
            /// </summary>
            internal const string UpdateSql = @"insert or replace into CoreDesignContentCategories (
                                                    DesignContentCategoryID, DesignID, ContentCategoryID ) values (
                                                    @DesignContentCategoryID, @DesignID, @ContentCategoryID )";

            /// <summary>
            /// Copies the current row into an object array with GetValues, which copies at most as
            /// many columns as the array holds, then finds each property's slot by column name, so
            /// Read is correct only while the map matches the select's column order.
            /// </summary>
            internal static readonly Func<IDataRecord, DesignContentCategoryDataObject> Read =
                record =>
                    {
                        var values = new object[SelectColumnCache.Count];
                        record.GetValues(values);

                        return new DesignContentCategoryDataObject
                                   {
                                       DesignContentCategoryID =
                                           values.GetValue<Guid>(SelectColumnCache["DesignContentCategoryID"]),
                                       DesignID = values.GetValue<Guid>(SelectColumnCache["DesignID"]),
                                       ContentCategoryID = values.GetValue<Guid>(SelectColumnCache["ContentCategoryID"])
                                   };
                    };

            /// <summary>
            /// Creates the three Guid parameters without values and never reads instance, so one
            /// list can be built once and reused with FillParameters for every row.
            /// </summary>
            public static readonly Func<DesignContentCategoryDataObject, IDalc, IEnumerable<IDbDataParameter>>
                GenerateParameters =
                    (instance, dalc) => new List<IDbDataParameter>
                                            {
                                                dalc.CreateInParameter("@DesignContentCategoryID", DbType.Guid),
                                                dalc.CreateInParameter("@DesignID", DbType.Guid),
                                                dalc.CreateInParameter("@ContentCategoryID", DbType.Guid)
                                            };

            /// <summary>
            /// Each parameter is found by name with First, which throws InvalidOperationException
            /// if the list lacks one of these names.
            /// </summary>
            public static readonly Action<DesignContentCategoryDataObject, IList<IDbDataParameter>> FillParameters =
                (instance, parameters) =>
                    {
                        parameters.First(p => p.ParameterName == "@DesignContentCategoryID").Value =
                            instance.DesignContentCategoryID;
                        parameters.First(p => p.ParameterName == "@DesignID").Value = instance.DesignID;
                        parameters.First(p => p.ParameterName == "@ContentCategoryID").Value = instance.ContentCategoryID;
                    };

            /// <summary>
            /// Runs before any static member is first used, so Read and SelectSql always see a
            /// filled column map.
            /// </summary>
            static DesignContentCategoryDataObject()
            {
                PopulateSelectCache(Columns, TableName, ref SelectColumnCache, ref SelectSql);
            }
        }

        /// <summary>
        /// Record for one row of CoreChannelSubLoops: a channel's ChannelOrder position and
        /// ChannelDurationS value within the zone loop named by ZoneLoopID.
        /// </summary>
        private class ChannelSubLoopDataObject : BaseDataObject
        {
            private static readonly Dictionary<string, int> SelectColumnCache = new Dictionary<string, int>();
            private static readonly string[] Columns = new[]
                                                       {
                                                           "ZoneLoopID",
                                                           "ChannelOrder",
                                                           "ChannelDurationS",
                                                           "ChannelID"
                                                       };

            private const string TableName = "CoreChannelSubLoops";

            /// <summary>
            /// Lists the columns in the same order as Columns, which matters because the static
            /// constructor maps each name to its index in that array; the filter returns every
            /// channel row of one loop.
            /// </summary>
            internal static string SelectSqlByLoop = @"select ZoneLoopID, ChannelOrder, ChannelDurationS, ChannelID
                                                      from CoreChannelSubLoops
                                                      where ZoneLoopID = @ZoneLoopID";

            internal Guid ZoneLoopID { get; set; }
            internal int ChannelOrder { get; set; }
            internal int ChannelDurationS { get; set; }
            internal Guid ChannelID { get; set; }

            internal static string UpdateSql = @"insert or replace into CoreChannelSubLoops (
                                                    ZoneLoopID, ChannelOrder, ChannelDurationS, ChannelID ) values (
                                                    @ZoneLoopID, @ChannelOrder, @ChannelDurationS, @ChannelID )";

            internal static readonly Func<IDataRecord, ChannelSubLoopDataObject> Read =
                record =>
                    {
                        // For a row from SelectSqlByLoop the map holds four entries, so GetValues
                        // fills slots 0 to 3 and ChannelDurationS, for example, is read from slot
                        // 2.
                        var values = new object[SelectColumnCache.Count];
                        record.GetValues(values);

                        return new ChannelSubLoopDataObject
                                   {
                                       ZoneLoopID = values.GetValue<Guid>(SelectColumnCache["ZoneLoopID"]),
                                       ChannelOrder = values.GetValue<int>(SelectColumnCache["ChannelOrder"]),
                                       ChannelDurationS = values.GetValue<int>(SelectColumnCache["ChannelDurationS"]),
                                       ChannelID = values.GetValue<Guid>(SelectColumnCache["ChannelID"])
                                   };
                    };

            /// <summary>
            /// Same pattern as the design-category parameters: two Guid and two Int32 parameters,
            /// created empty and independent of instance.
            /// </summary>
            public static readonly Func<ChannelSubLoopDataObject, IDalc, IEnumerable<IDbDataParameter>> GenerateParameters
                =
                (instance, dalc) => new List<IDbDataParameter>
                                        {
                                            dalc.CreateInParameter("@ZoneLoopID", DbType.Guid),
                                            dalc.CreateInParameter("@ChannelOrder", DbType.Int32),
                                            dalc.CreateInParameter("@ChannelDurationS", DbType.Int32),
                                            dalc.CreateInParameter("@ChannelID", DbType.Guid)
                                        };

            /// <summary>
            /// ChannelOrder and ChannelDurationS are stored as boxed ints to match the Int32
            /// parameters created above.
            /// </summary>
            public static readonly Action<ChannelSubLoopDataObject, IList<IDbDataParameter>> FillParameters =
                (instance, parameters) =>
                    {
                        parameters.First(p => p.ParameterName == "@ZoneLoopID").Value = instance.ZoneLoopID;
                        parameters.First(p => p.ParameterName == "@ChannelOrder").Value = instance.ChannelOrder;
                        parameters.First(p => p.ParameterName == "@ChannelDurationS").Value = instance.ChannelDurationS;
                        parameters.First(p => p.ParameterName == "@ChannelID").Value = instance.ChannelID;
                    };

            /// <summary>
            /// Builds the map by hand instead of through PopulateSelectCache, giving each name its
            /// array index: ZoneLoopID 0, ChannelOrder 1, ChannelDurationS 2, ChannelID 3.
            /// Reordering Columns without changing SelectSqlByLoop would make Read take values from
            /// the wrong slots.
            /// </summary>
            static ChannelSubLoopDataObject()
            {
                for (var i = 0; i <= Columns.Length - 1; i++)
                {
                    SelectColumnCache.Add(Columns[i], i);
                }
            }
        }

        #endregion
    }
}
