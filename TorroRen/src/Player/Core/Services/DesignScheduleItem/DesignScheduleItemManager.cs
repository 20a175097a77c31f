/*
 * Stores design schedule items in the CoreDesignScheduleItem table and reads them back. A private
 * data object carries each row plus a lock flag and owner, along with the SQL text and the
 * delegates that read a record and build and fill the insert parameters. Load maps every row into
 * the playlist model. The static Save writes items stamped as locked by a provider key, while the
 * instance Save replaces all unlocked rows with a new set under a lock on SyncRoot. Rows saved
 * with a provider key are locked, so the instance Save's delete leaves them in place.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using Elnero.Playback.Client.Shared.DataAccess;
using Elnero.Playback.Client.Shared.Extensions;
using Elnero.Playback.Client.Shared.Logging;
using TorroRen.Common;
using TorroRen.Playlist.Interfaces;
using TorroRen.Playlist.Models;
using TorroRen.ServiceStack;

namespace Player.Core.Services.DesignScheduleItem
{
    public class DesignScheduleItemManager
    {
        #region Fields and Settings

        private static readonly ILogger _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Held by the instance Save so that calls on the same manager run their delete and insert
        /// one at a time.
        /// </summary>
        protected readonly object SyncRoot = new object();

        #endregion

        #region Persistence Model

        /// <summary>
        /// Row shape for CoreDesignScheduleItem; which constructor builds it decides whether the
        /// row is written as locked.
        /// </summary>
        private class DesignScheduleItemDataObject
        {
            public const string TableName = "CoreDesignScheduleItem";

            internal Guid DesignScheduleItemID { get; set; }
            internal Guid DesignID { get; set; }
            internal int StartTimeInSeconds { get; set; }
            internal int DurationInMinutes { get; set; }
            internal int DayOfTheWeek { get; set; }
            /// <summary>
            /// Get-only, so only the constructor taking a lock owner sets it; objects built by Read
            /// or the parameterless constructor keep false.
            /// </summary>
            bool Locked { get; }
            Guid LockedBy { get; }

            public DesignScheduleItemDataObject()
            {
            }

            /// <summary>
            /// Marks the row as locked by the given key; the static Save builds rows this way so
            /// they survive the instance Save's delete of unlocked rows.
            /// </summary>
            public DesignScheduleItemDataObject(Guid lockedBy)
            {
                Locked = true;
                LockedBy = lockedBy;
            }

            #region Mapper

            /// <summary>
            /// Selects every row with no filter; Read ignores the Locked and LockedBy columns
            /// returned here.
            /// </summary>
            internal static readonly string SelectSql =
                "select DesignScheduleItemID, DesignID, StartTimeInSeconds, DurationInMinutes, DayOfTheWeek, Locked, LockedBy " +
                "from CoreDesignScheduleItem";

            /// <summary>
            /// SQLite's insert or replace overwrites an existing row that conflicts on a unique
            /// constraint instead of failing the statement.
            /// </summary>
            internal static readonly string UpdateSql =
                @"insert or replace into CoreDesignScheduleItem (
                                                           DesignScheduleItemID, DesignID, StartTimeInSeconds, DurationInMinutes, DayOfTheWeek, Locked, LockedBy ) values (
                                                           @DesignScheduleItemID, @DesignID, @StartTimeInSeconds, @DurationInMinutes, @DayOfTheWeek, @Locked, @LockedBy )";

            internal static readonly Func<IDataRecord, DesignScheduleItemDataObject> Read = record => new DesignScheduleItemDataObject
            {
                DesignScheduleItemID = record.GetValue<Guid>("DesignScheduleItemID"),
                DesignID = record.GetValue<Guid>("DesignID"),
                StartTimeInSeconds = record.GetValue<int>("StartTimeInSeconds"),
                DurationInMinutes = record.GetValue<int>("DurationInMinutes"),
                DayOfTheWeek = record.GetValue<int>("DayOfTheWeek"),
            };

            /// <summary>
            /// Builds the seven parameters without values; each name must match one FillParameters
            /// looks up, since First throws InvalidOperationException when no parameter matches.
            /// </summary>
            public static readonly Func<DesignScheduleItemDataObject, IDalc, IEnumerable<IDbDataParameter>> GenerateParameters = (instance, dalc) => new List<IDbDataParameter>
            {
                dalc.CreateInParameter("@DesignScheduleItemID", DbType.Guid),
                dalc.CreateInParameter("@DesignID", DbType.Guid),
                dalc.CreateInParameter("@StartTimeInSeconds", DbType.Int32),
                dalc.CreateInParameter("@DurationInMinutes", DbType.Int32),
                dalc.CreateInParameter("@DayOfTheWeek", DbType.Int32),
                dalc.CreateInParameter("@Locked", DbType.Boolean),
                dalc.CreateInParameter("@LockedBy", DbType.Guid)
            };

            public static readonly Action<DesignScheduleItemDataObject, IList<IDbDataParameter>> FillParameters = (instance, parameters) =>
            {
                parameters.First(p => p.ParameterName == "@DesignScheduleItemID").Value = instance.DesignScheduleItemID;
                parameters.First(p => p.ParameterName == "@DesignID").Value = instance.DesignID;
                parameters.First(p => p.ParameterName == "@StartTimeInSeconds").Value = instance.StartTimeInSeconds;
                parameters.First(p => p.ParameterName == "@DurationInMinutes").Value = instance.DurationInMinutes;
                parameters.First(p => p.ParameterName == "@DayOfTheWeek").Value = instance.DayOfTheWeek;
                parameters.First(p => p.ParameterName == "@Locked").Value = instance.Locked;
                // An unlocked row stores NULL as its owner, whatever LockedBy holds.
                parameters.First(p => p.ParameterName == "@LockedBy").Value = instance.Locked ? (object)instance.LockedBy : DBNull.Value;
            };

            #endregion
        }

        #endregion

        #region Queries

        /// <summary>
        /// Reads every row and copies the five schedule fields into the playlist model; lock state
        /// is dropped, so callers cannot tell locked rows from unlocked ones.
        /// </summary>
        internal static readonly Func<IDalc, IEnumerable<IDesignScheduleItem>> Load =
            dalc => dalc.Query(DesignScheduleItemDataObject.SelectSql, DesignScheduleItemDataObject.Read)
                .Select(dc => new TorroRen.Playlist.Models.DesignScheduleItem
                {
                    DesignScheduleItemID = dc.DesignScheduleItemID,
                    DesignID = dc.DesignID,
                    StartTimeInSeconds = dc.StartTimeInSeconds,
                    DurationInMinutes = dc.DurationInMinutes,
                    DayOfTheWeek = dc.DayOfTheWeek,
                }).Cast<IDesignScheduleItem>();

        #endregion

        #region Updates

        /// <summary>
        /// Saves the list of design schedule items recieved from the rambo.
        /// </summary>
        /// <param name="dalc">The dalc.</param>
        /// <param name="txn">The current database transaction.</param>
        /// <param name="designScheduleItems">The list of design schedule items recieved from the rambo.</param>
        /// <param name="providerKey">The provider key.</param>
        internal static void Save(IDalc dalc, IDbTransaction txn, IList<TorroRen.Playlist.Models.DesignScheduleItem> designScheduleItems, Guid providerKey)
        {
            // An empty list writes nothing and skips the Update call.
            if (!designScheduleItems.Any())
            {
                return;
            }

            // Every item is wrapped with the provider key, so each row written here is locked and
            // owned by that key.
            dalc.Update(txn,
                DesignScheduleItemDataObject.UpdateSql,
                designScheduleItems.Select(dc => new DesignScheduleItemDataObject(providerKey)
                {
                    DesignScheduleItemID = dc.DesignScheduleItemID,
                    DesignID = dc.DesignID,
                    StartTimeInSeconds = dc.StartTimeInSeconds,
                    DurationInMinutes = dc.DurationInMinutes,
                    DayOfTheWeek = dc.DayOfTheWeek,
                }),
                DesignScheduleItemDataObject.GenerateParameters,
                DesignScheduleItemDataObject.FillParameters);
        }


        /// <summary>
        /// Saves the specified design schedule items.
        /// </summary>
        /// <param name="designScheduleItems">The design schedule items.</param>
        public void Save(List<TorroRen.Common.DesignScheduleItem> designScheduleItems)
        {
            lock (SyncRoot)
            {
                using (var dalc = ServiceManager.DatabaseService.CreateDalc())
                {
                    IDbTransaction txn = null;

                    try
                    {
                        var sw = new Stopwatch();
                        sw.Start();

                        txn = dalc.StartTransaction();

                        // Removes every row whose Locked is false, that is, the set written by an
                        // earlier call of this method, and keeps rows from the static Save.
                        // Example: with two locked and three unlocked rows stored, saving four
                        // items leaves the two locked rows plus the four new ones, unless a new
                        // item replaces one of them.
                        dalc.Execute(
                            "delete from CoreDesignScheduleItem where Locked = @Locked",
                            new List<IDbDataParameter>
                                {
                                    dalc.CreateInParameter("@Locked", DbType.Boolean, false)
                                });

                        // An empty list still runs the delete above, so it clears all unlocked
                        // rows.
                        if (designScheduleItems.Any())
                        {
                            // Items come through the parameterless constructor, so they are
                            // written unlocked with a NULL owner and will be deleted by the next
                            // call.
                            dalc.Update(txn,
                                DesignScheduleItemDataObject.UpdateSql,
                                designScheduleItems.Select(dc => new DesignScheduleItemDataObject
                                    {
                                        DesignScheduleItemID = dc.DesignScheduleItemID,
                                        DesignID = dc.DesignID,
                                        StartTimeInSeconds = dc.StartTimeInSeconds,
                                        DurationInMinutes = dc.DurationInMinutes,
                                        DayOfTheWeek = dc.DayOfTheWeek,

                                    }),
                                DesignScheduleItemDataObject.GenerateParameters,
                                DesignScheduleItemDataObject.FillParameters);
                        }

                        // The commit runs before the stopwatch stops, so the logged time includes
                        // it.
                        dalc.CommitTransaction(txn);

                        sw.Stop();
                        _logger.DebugFormat("Saved design schedule items in [{0}]ms.", sw.ElapsedMilliseconds);
                        sw.Reset();
                    }
                    catch
                    {
                        // Any exception in the try block is rolled back and rethrown with throw,
                        // which keeps its stack trace.
                        dalc.RollbackTransaction(txn);
                        throw;
                    }
                }
            }
        }
        #endregion
    }
}
