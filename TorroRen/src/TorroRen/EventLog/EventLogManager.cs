/*
 * Persists event sources and log entries in SQLite and serves the oldest entries for upload.
 * Initialise loads the stored sources into an in-memory dictionary and registers the callback that
 * deletes uploaded entries. RegisterSource writes a source to both the table and the dictionary,
 * WriteEntry inserts one entry, and LoadEventLogs reads a batch back. Each of them takes the same
 * lock and opens its own dalc, so database work from different threads runs one at a time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Elnero.Playback.Client.Shared.EventLog.Enumerations;
using Elnero.Playback.Client.Shared.Extensions;
using Hyena;
using TorroRen.ServiceStack;
using EventLogModel = Elnero.Playback.Client.Shared.EventLog.Models.EventLog;
using EventSourceModel = Elnero.Playback.Client.Shared.EventLog.Models.EventSource;

namespace TorroRen.EventLog
{
	/// <summary>
	/// Keeps event sources in CoreEventSource and entries in CoreEventLog, with LoggedUtc stored as
	/// the time_t that is uploaded, and prunes the entries the server reports as logged.
	/// </summary>
	internal class EventLogManager : IEventLogManager
	{
		private readonly object _mutex = new object();
		private readonly Dictionary<Guid, EventSourceModel> _sources = new Dictionary<Guid, EventSourceModel>();

		public IEnumerable<EventSourceModel> Sources
		{
			// A copy is returned so callers can enumerate it while other threads register sources.
			get { lock (_mutex) return _sources.Values.ToList(); }
		}

		public void Initialise()
		{
			lock (_mutex)
			{
				using (var dalc = ServiceManager.DatabaseService.CreateDalc())
				{
					foreach (var source in dalc.Query("select SourceID, Name from CoreEventSource",
						r => new EventSourceModel(r.GetValue<Guid>("SourceID"), r.GetValue<string>("Name"))))
					{
						// Indexing rather than Add means a repeated SourceID keeps the last row
						// instead of throwing.
						_sources[source.SourceID] = source;
					}
				}
			}

			// Entries up to the server's Logged time have been uploaded and are removed.
			ServiceManager.EventLogService.OnEventLogUploaded = delegate(long logged)
			{
				// The delete runs under the same lock as WriteEntry, so an insert never
				// interleaves with the prune. Every entry stamped at or before the reported time_t
				// is removed; for example, Logged 500 removes rows stamped 500 and earlier.
				lock (_mutex)
				{
					using (var dalc = ServiceManager.DatabaseService.CreateDalc())
					{
						dalc.Execute("delete from CoreEventLog where LoggedUtc <= @Logged",
							dalc.CreateInParameter("@Logged", DbType.Int64, logged).AsEnumerable());
					}
				}
			};
		}

		public void RegisterSource(EventSourceModel source)
		{
			lock (_mutex)
			{
				using (var dalc = ServiceManager.DatabaseService.CreateDalc())
				{
					// insert or replace lets a source be registered again with a new name without
					// a key violation. The dictionary is updated only after the row is written, so
					// a failed write leaves it unchanged.
					dalc.Execute("insert or replace into CoreEventSource ( SourceID, Name ) values ( @SourceID, @Name )",
						new List<IDbDataParameter>
						{
							dalc.CreateInParameter("@SourceID", DbType.Guid, source.SourceID),
							dalc.CreateInParameter("@Name", DbType.String, source.Name)
						});
				}

				_sources[source.SourceID] = source;
			}
		}

		public void WriteEntry(EventLogModel log)
		{
			lock (_mutex)
			{
				using (var dalc = ServiceManager.DatabaseService.CreateDalc())
				{
					// Null optional fields are sent as DBNull.Value because a null parameter value
					// is not sent as SQL NULL. LoggedUtc is stored as a time_t so it matches the
					// value the upload callback compares against.
					dalc.Execute(@"insert into CoreEventLog ( EventID, SourceID, Log, Level, Code, Data, Exception, LoggedUtc, DesignID, ZoneID, BookingID )
						values ( @EventID, @SourceID, @Log, @Level, @Code, @Data, @Exception, @LoggedUtc, @DesignID, @ZoneID, @BookingID )",
						new List<IDbDataParameter>
						{
							dalc.CreateInParameter("@EventID", DbType.Guid, log.EventID),
							dalc.CreateInParameter("@SourceID", DbType.Guid, log.SourceID),
							dalc.CreateInParameter("@Log", DbType.Int32, (int)log.Log),
							dalc.CreateInParameter("@Level", DbType.Int32, (int)log.Level),
							dalc.CreateInParameter("@Code", DbType.Int32, log.Code),
							dalc.CreateInParameter("@Data", DbType.String, (object)log.Data ?? DBNull.Value),
							dalc.CreateInParameter("@Exception", DbType.String, (object)log.Exception ?? DBNull.Value),
							dalc.CreateInParameter("@LoggedUtc", DbType.Int64, DateTimeUtil.ToTimeT(log.LoggedUtc)),
							dalc.CreateInParameter("@DesignID", DbType.Guid, (object)log.DesignID ?? DBNull.Value),
							dalc.CreateInParameter("@ZoneID", DbType.Guid, (object)log.ZoneID ?? DBNull.Value),
							dalc.CreateInParameter("@BookingID", DbType.Guid, (object)log.BookingID ?? DBNull.Value)
						});
				}
			}
		}

		/// <summary>
		/// The oldest thousand entries; EventLogService takes what fits its upload budget.
		/// </summary>
		public IEnumerable<EventLogModel> LoadEventLogs()
		{
			lock (_mutex)
			{
				using (var dalc = ServiceManager.DatabaseService.CreateDalc())
				{
					// Rows come oldest first and are capped at 1000, and LoggedUtc is turned back
					// from a time_t into a DateTime.
					return dalc.Query(
						"select EventID, SourceID, Log, Level, Code, Data, Exception, LoggedUtc, DesignID, ZoneID, BookingID from CoreEventLog order by LoggedUtc limit 1000",
						r => new EventLogModel
						{
							EventID = r.GetValue<Guid>("EventID"),
							SourceID = r.GetValue<Guid>("SourceID"),
							Log = (LogType)r.GetValue<int>("Log"),
							Level = (Level)r.GetValue<int>("Level"),
							Code = r.GetValue<int>("Code"),
							Data = r.GetValue<string>("Data"),
							Exception = r.GetValue<string>("Exception"),
							LoggedUtc = DateTimeUtil.FromTimeT(r.GetValue<long>("LoggedUtc")),
							DesignID = r.GetValue<Guid?>("DesignID"),
							ZoneID = r.GetValue<Guid?>("ZoneID"),
							BookingID = r.GetValue<Guid?>("BookingID")
						});
				}
			}
		}

		public void Dispose()
		{
		}
	}
}
