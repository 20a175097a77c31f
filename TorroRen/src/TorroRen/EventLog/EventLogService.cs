/*
 * Records event log entries through a manager loaded as an extension and packages them into upload
 * requests. Initialise loads and initialises the manager; source registration and every WriteEntry
 * overload reach it only after that. Each write builds a model with a new EventID and the current
 * UTC time. GetRequest selects the oldest stored logs that fit a configured byte budget and adds
 * all registered sources. OnResponse passes the count from a successful response to the
 * OnEventLogUploaded delegate.
 */
using System;
using System.Linq;
using Elnero.Playback.Client.Shared.Addins;
using Elnero.Playback.Client.Shared.EventLog;
using Elnero.Playback.Client.Shared.EventLog.Models;
using Elnero.Playback.Client.Shared.EventLog.Interface;
using TorroRen.Common;
using TorroRen.ServiceStack;
using Agatha.Common;
using EventLogModel = Elnero.Playback.Client.Shared.EventLog.Models.EventLog;
using EventSourceModel = Elnero.Playback.Client.Shared.EventLog.Models.EventSource;

using Hyena;

namespace TorroRen.EventLog
{
	public class EventLogService : IInitialiseService, IService, IRequiredService, IRequestResponseService, IDisposable, IPlayerEventLogService, IEventEntryWriter
	{
		private IEventLogManager eventLogManager;
		private bool disposed;

		/// <summary>
		/// Receives the logged count from a successful upload response; when null, nobody is
		/// notified.
		/// </summary>
		internal Action<long> OnEventLogUploaded;

		string IService.ServiceName => "TorroRen.EventLog.EventLogService";

		~EventLogService()
		{
			this.Dispose(false);
		}

		void IInitialiseService.Initialise()
		{
			// The EventLogManager type is passed alongside the extension path. The loaded manager
			// is initialised immediately, before any registration or write can reach it.
			eventLogManager = ExtensionLoader.LoadExtension<IEventLogManager>(
				"/TorroRen/EventLog/EventLogManager",
				typeof(EventLogManager));
			eventLogManager.Initialise();
		}
		
		Request IRequestResponseService.GetRequest()
		{
			var logsToLoad = eventLogManager.LoadEventLogs().ToList();
			// The upload budget defaults to 10240 bytes (10 KiB).
			var maxEventLogUploadSizeBytes =
				Convert.ToInt32(ServiceManager.ConfigurationService.GetValue(
					"TorroRen.EventLog",
					"EventLogService.MaxEventLogUploadB",
					"10240"));

			int sizeB = 0;
			// The lambda adds each entry's size before testing, so the entry that brings the
			// running total to the limit or past it is excluded, and TakeWhile stops there. With a
			// 10240 budget, sizes 4000, 5000 and 2000 give totals of 4000, 9000 and 11000, so only
			// the two oldest are sent.
			var logs = logsToLoad
				.OrderBy(x => x.LoggedUtc)
				.TakeWhile(x =>
				{
					sizeB += x.DataSizeInBytes;
					return sizeB < maxEventLogUploadSizeBytes;
				})
				.ToList();

			// This also fires when the oldest entry's size equals the budget exactly, because the
			// comparison is strict. The request therefore holds at least one log whenever any are
			// stored.
			if (logsToLoad.Any() && !logs.Any())
			{
				// the first event is greater than maxEventLogUploadSizeBytes, so we need to load one event after sorted by LoggedUtc
				var eventToBeUploaded = logsToLoad.OrderBy(x => x.LoggedUtc).Take(1).First();
				logs.Add(eventToBeUploaded);
			}

			// All registered sources go into every request, whichever logs were chosen. Enum
			// values are sent as ints, and timestamps are converted with ToTimeT.
			var request = new EventLogRequest
			{
				EventSources = eventLogManager.Sources.Select(
					es => new Common.EventSource
					{
						SourceID = es.SourceID,
						Name = es.Name
					}).ToList(),
				EventLogs = logs.Select(
					x =>
						new Common.EventLog
						{
							EventID = x.EventID,
							SourceID = x.SourceID,
							Log = (int) x.Log,
							Level = (int) x.Level,
							Code = x.Code,
							Data = x.Data,
							Exception = x.Exception,
							LoggedUtc = DateTimeUtil.ToTimeT(x.LoggedUtc),
							DesignID = x.DesignID,
							ZoneID = x.ZoneID,
							BookingID = x.BookingID
						}).ToList(),
			};

			return request;
		}

		void IRequestResponseService.OnResponse(Response response)
		{
			// Responses of another type, or with HasError set, are ignored and trigger no
			// notification.
			var logResponse = response as EventLogResponse;
			if (logResponse != null && !logResponse.HasError)
			{
				this.OnEventLogUploaded?.Invoke(logResponse.Logged);
			}
		}

		/// <summary>
		/// Requires Initialise to have run, since eventLogManager is set there; DownloadService
		/// calls this from its constructor.
		/// </summary>
		public void RegisterSource(Guid sourceID, string name)
		{
			eventLogManager.RegisterSource(new EventSourceModel(sourceID, name));
		}

		// - - - - - - - - - - - - - - - - - - - - - - - - - -
		// WRITE FUNCTIONS
		//

		public void WriteEntry(
			Guid sourceID,
			Elnero.Playback.Client.Shared.EventLog.Enumerations.LogType log,
			Elnero.Playback.Client.Shared.EventLog.Enumerations.Level level)
		{
			// Shorter overloads fill in code 0, null data and a null exception, then route through
			// the six-argument overload.
			this.WriteEntry(sourceID, log, level, (string)null);
		}

		public void WriteEntry(
			Guid sourceID,
			Elnero.Playback.Client.Shared.EventLog.Enumerations.LogType log,
			Elnero.Playback.Client.Shared.EventLog.Enumerations.Level level,
			int code)
		{
			this.WriteEntry(sourceID, log, level, code, null, null);
		}

		public void WriteEntry(
			Guid sourceID,
			Elnero.Playback.Client.Shared.EventLog.Enumerations.LogType log,
			Elnero.Playback.Client.Shared.EventLog.Enumerations.Level level,
			string data)
		{
			this.WriteEntry(sourceID, log, level, 0, data, null);
		}

		public void WriteEntry(
			Guid sourceID,
			Elnero.Playback.Client.Shared.EventLog.Enumerations.LogType log,
			Elnero.Playback.Client.Shared.EventLog.Enumerations.Level level,
			string data,
			Exception exception)
		{
			this.WriteEntry(sourceID, log, level, 0, data, exception);
		}

		public void WriteEntry(
			Guid sourceID,
			Elnero.Playback.Client.Shared.EventLog.Enumerations.LogType log,
			Elnero.Playback.Client.Shared.EventLog.Enumerations.Level level,
			int code,
			string data,
			Exception exception)
		{
			// Each entry gets a fresh EventID and the current UTC time. The exception is stored as
			// its ToString text, and design, zone and booking IDs stay unset.
			eventLogManager.WriteEntry(new EventLogModel
			{
				EventID = Guid.NewGuid(),
				SourceID = sourceID,
				Log = log,
				Level = level,
				Code = code,
				Data = data,
				Exception = exception == null ? null :exception.ToString(),
				LoggedUtc = DateTime.UtcNow
			});
		}

		public void WriteEntry(
			Guid sourceID,
			Elnero.Playback.Client.Shared.EventLog.Enumerations.LogType log,
			Elnero.Playback.Client.Shared.EventLog.Enumerations.Level level,
			int code,
			string data,
			Guid? designID,
			Guid? zoneID,
			Guid? bookingID,
			Exception exception)
		{
			// Same as the overload above, but it also records design, zone and booking IDs, any of
			// which may be null.
			eventLogManager.WriteEntry(new EventLogModel
			{
				EventID = Guid.NewGuid(),
				SourceID = sourceID,
				Log = log,
				Level = level,
				Code = code,
				Data = data,
				Exception = exception == null ? null : exception.ToString(),
				LoggedUtc = DateTime.UtcNow,
				DesignID = designID,
				ZoneID = zoneID,
				BookingID = bookingID
			});
		}

		#region IDisposable implementation

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		public void Dispose(bool disposing)
		{
			if (this.disposed)
			{
				return;
			}

			if (disposing)
			{
				// The manager is disposed only on an explicit Dispose, never from the finalizer.
				this.eventLogManager?.Dispose();
			}

			this.disposed = true;
		}
		#endregion
		
		public bool GetEnableLoggingSkippedHtmlSpots()
		{
			// Defaults to enabled. The comparison ignores letter case through ToLower, and any
			// value other than true, such as yes or 1, disables it.
			return ServiceManager.ConfigurationService.GetValue(
				"TorroRen.EventLog",
				"EventLogService.EnableLoggingSkippedHtmlSpots",
				"true").ToLower() == "true";
		}
	}
}
