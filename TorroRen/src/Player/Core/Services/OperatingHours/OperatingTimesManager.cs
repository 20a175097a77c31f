/*
 * Stores the player's operating-time windows in one database table and converts them between table
 * rows and OperatingTime objects. A load reads every row through the nested data object's Read
 * delegate into a new list. A save clears the table, then writes the given list inside a
 * transaction that is rolled back on any exception. Both paths take the same lock, so on one
 * instance a load never overlaps a save. Each call opens its own dalc from
 * ServiceManager.DatabaseService and disposes it before returning.
 */
namespace Player.Core.Services.OperatingHours
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using TorroRen.Common;
    using Elnero.Playback.Client.Shared.DataAccess;
    using Elnero.Playback.Client.Shared.Extensions;
    using Player.Core.Services.OperatingHours.Interfaces;
    using TorroRen.ServiceStack;

    public class OperatingTimesManager : IOperatingTimesManager
    {
        private bool _disposed;
        /// <summary>
        /// Shared by LoadOperatingTimes and SaveOperatingTimes so that one instance runs only one
        /// database operation at a time.
        /// </summary>
        private readonly object _mutex = new object();

        ~OperatingTimesManager()
        {
            Dispose(false);
        }

        public IList<OperatingTime> LoadOperatingTimes()
        {
            lock (_mutex)
            {
                using (var dalc = ServiceManager.DatabaseService.CreateDalc())
                {
                    // ToList reads the whole result while the dalc is still open, because the
                    // using block disposes it on return. Each row is copied field by field into a
                    // new OperatingTime, and an empty table gives an empty list.
                    return dalc.Query(OperatingTimeDataObject.SelectSql, OperatingTimeDataObject.Read)
                        .Select(ot => new OperatingTime()
                        {
                            OperatingTimeID = ot.OperatingTimeID,
                            StartTimeS = ot.StartTimeS,
                            DurationS = ot.DurationS,
                            DaysOfWeek = ot.DaysOfWeek
                        })
                        .ToList();
                }
            }
        }

        /// <summary>
        /// The table is cleared and the given rows are written in its place. An empty list leaves
        /// the table empty, and a null list throws inside the try, which rolls back and rethrows.
        /// </summary>
        public void SaveOperatingTimes(IList<OperatingTime> operatingTimes)
        {
            lock (_mutex)
            {
                using (var dalc = ServiceManager.DatabaseService.CreateDalc())
                {
                    // Started before the delete so the catch block has a transaction to roll back
                    // whichever step fails.
                    IDbTransaction transaction = dalc.StartTransaction();
                    try
                    {
                        // delete all existing operating times
                        dalc.Execute($"delete from {OperatingTimeDataObject.TableName}");

                        // The update is skipped for an empty list, but the commit below still
                        // runs, so an empty list commits an empty table.
                        if (operatingTimes.Any())
                        {
                            // add or update remaining operating times
                            dalc.Update(
                                transaction,
                                OperatingTimeDataObject.UpdateSql,
                                operatingTimes.Select(ot => new OperatingTimeDataObject()
                                {
                                    OperatingTimeID = ot.OperatingTimeID,
                                    StartTimeS = ot.StartTimeS,
                                    DurationS = ot.DurationS,
                                    DaysOfWeek = ot.DaysOfWeek
                                }),
                                OperatingTimeDataObject.GenerateParameters,
                                OperatingTimeDataObject.FillParameters);
                        }

                        dalc.CommitTransaction(transaction);
                    }
                    catch
                    {
                        dalc.RollbackTransaction(transaction);
                        // The rollback runs first, then the original exception is rethrown to the
                        // caller, and the using block still disposes the dalc.
                        throw;
                    }
                }
            }
        }

        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Sets the flag and returns at once on any later call; the manager keeps no connection
        /// between calls.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }
        #endregion




        /// <summary>
        /// Row shape of the table, plus the SQL text and the delegates that map rows to records and
        /// objects to parameters.
        /// </summary>
        private class OperatingTimeDataObject : BaseDataObject
        {
            internal const string TableName = "CoreOperatingTimes";

            internal static readonly string SelectSql =
            $"select OperatingTimeID, StartTimeS, DurationS, DaysOfWeek from {TableName}";

            /// <summary>
            /// insert or replace writes each row, replacing any row that clashes on a unique key.
            /// Its parameter names must match the ones in GenerateParameters and FillParameters
            /// exactly.
            /// </summary>
            internal static readonly string UpdateSql =
            $@"insert or replace into {TableName} (
                                                                    OperatingTimeID, StartTimeS, DurationS, DaysOfWeek ) values (
                                                                    @OperatingTimeID, @StartTimeS, @DurationS, @DaysOfWeek )";

            internal Guid OperatingTimeID { get; set; }
            internal int StartTimeS { get; set; }
            internal int DurationS { get; set; }
            /// <summary>
            /// Nullable because the column can hold null; OperatingTimesService treats null as
            /// DaysOfTheWeek.None.
            /// </summary>
            internal int? DaysOfWeek { get; set; }


            /// <summary>
            /// Columns are read by name, so the column order in SelectSql can change without
            /// breaking the mapping.
            /// </summary>
            internal static readonly Func<IDataRecord, OperatingTimeDataObject> Read = record =>
            new OperatingTimeDataObject
            {
                OperatingTimeID = record.GetValue<Guid>("OperatingTimeID"),
                StartTimeS = record.GetValue<int>("StartTimeS"),
                DurationS = record.GetValue<int>("DurationS"),
                DaysOfWeek = record.GetValue<int?>("DaysOfWeek")
            };

            /// <summary>
            /// Only creates the typed input parameters; their values are set later by
            /// FillParameters.
            /// </summary>
            public static readonly Func<OperatingTimeDataObject, IDalc, IEnumerable<IDbDataParameter>> GenerateParameters = (instance, dalc) => new List<IDbDataParameter>
            {
                dalc.CreateInParameter( "@OperatingTimeID", DbType.Guid ),
                dalc.CreateInParameter( "@StartTimeS", DbType.Int32 ),
                dalc.CreateInParameter( "@DurationS", DbType.Int32 ),
                dalc.CreateInParameter( "@DaysOfWeek", DbType.Int32 )
            };

            /// <summary>
            /// Each parameter is found by name, and First throws if a name is missing, so these
            /// names must stay in step with GenerateParameters.
            /// </summary>
            public static readonly Action<OperatingTimeDataObject, IList<IDbDataParameter>> FillParameters =
              (instance, parameters) =>
                {
                    // ReSharper disable PossibleNullReferenceException
                    parameters.First(p => p.ParameterName == "@OperatingTimeID").Value = instance.OperatingTimeID;
                    parameters.First(p => p.ParameterName == "@StartTimeS").Value = instance.StartTimeS;
                    parameters.First(p => p.ParameterName == "@DurationS").Value = instance.DurationS;
                    parameters.First(p => p.ParameterName == "@DaysOfWeek").Value = instance.DaysOfWeek;
                    // ReSharper restore PossibleNullReferenceException                                                
                };
        }
    }
}
