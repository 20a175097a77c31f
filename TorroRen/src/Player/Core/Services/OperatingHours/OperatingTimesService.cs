/*
 * Drives the player's operating hours. Initialise creates an OperatingTimesManager, logs the
 * stored times and schedules a job that raises RefreshEveryMinute once a minute from the next
 * minute boundary. Through the request/response pair, GetRequest supplies an OperatingHoursRequest
 * and OnResponse replaces the stored times with those in the reply. IsOperational reads the stored
 * times on every call and checks the current local time against each window. Initialise must run
 * before any load or save, because those go through the manager it creates.
 */
namespace Player.Core.Services.OperatingHours
{
    using System;
    using System.Reflection;
    using Elnero.Playback.Client.Shared.Kernel;
    using TorroRen.ServiceStack;
    using Player.Core.Services.OperatingHours.Interfaces;
    using Elnero.Playback.Shared.Extensions;
    using Elnero.Playback.Shared.Helpers;
    using System.Linq;
    using TorroRen.Common;
    using Agatha.Common;
    using System.Collections.Generic;
    using Elnero.Playback.Client.Shared.Logging;

    public class OperatingTimesService : IInitialiseService, IRegisterOnDemandService, IRequestResponseService, IDisposable
    {
        #region Private fields
        private static readonly ILogger Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private IOperatingTimesManager _operatingTimesManager;
        private bool _disposed;
        #endregion

        #region Delegates
        public delegate void OnMinuteChangedHandler(object sender, EventArgs e);
        #endregion

        #region Events
        public event OnMinuteChangedHandler RefreshEveryMinute;
        #endregion

        #region Properties
        public string ServiceName => "Elnero.Splash.Player.OperatingHours.OperatingHoursService";
        #endregion

        #region IService Members
        void IInitialiseService.Initialise()
        {
            // Created here rather than in a constructor, so LoadOperatingTimes and OnResponse rely
            // on Initialise having run first.
            _operatingTimesManager = new OperatingTimesManager();
            IList<OperatingTime> times = LoadOperatingTimes();
            Logger.InfoFormat("Operating Times: [{0}]", GetOperatingHourString(times));

            var job = new KernelJob("OperatingHoursServiceRefresher");
            //1 minute
            job.Run.Every.Minutes(1).From(DateTime.Now.AddSeconds(60 - DateTime.Now.Second));
            Scheduling.Scheduler.SubmitJob(job, Refresh);
        }
        #endregion

        #region Destructor
        ~OperatingTimesService()
        {
            Dispose(false);
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Called by the scheduler each minute. After Dispose it returns without raising the event,
        /// whose handlers have already been cleared.
        /// </summary>
        private void Refresh(KernelJob job)
        {
            if (_disposed)
            {
                return;
            }
            RefreshEveryMinute?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// An empty table means no restriction, so the method returns true. Otherwise it returns
        /// true as soon as one window contains the current local time, and false if none does.
        /// </summary>
        public bool IsOperational(Guid faceId)
        {
            var operatingTimes = LoadOperatingTimes();
            if (!operatingTimes.Any())
            {
                return true;
            }
            var currentTime = DateTime.Now;
            foreach (var operatingTime in operatingTimes)
            {
                // A null DaysOfWeek becomes DaysOfTheWeek.None, and any other value is cast
                // straight to the enum.
                var daysOfTheWeek = operatingTime.DaysOfWeek.HasValue
                    ? (DaysOfTheWeek)operatingTime.DaysOfWeek.Value
                    : DaysOfTheWeek.None;
                if (DateTimeHelper.IsInTimeRange(
                    currentTime,
                    daysOfTheWeek,
                    operatingTime.StartTimeS,
                    operatingTime.DurationS))
                {
                    return true;
                }
            }
            return false;
        }

        #region IRequestResponseService Members
        public Request GetRequest()
        {
            return new OperatingHoursRequest();
        }

        public void OnResponse(Response response)
        {
            // Any other response type is ignored, and the stored times stay as they were.
            var operatingHoursResponse = response as OperatingHoursResponse;
            if (operatingHoursResponse == null)
            {
                return;
            }
            // A null or empty list from the server still reaches SaveOperatingTimes as an empty
            // list. That clears the table, so IsOperational then returns true.
            List<OperatingTime> operatingTimes = new List<OperatingTime>();
            if (operatingHoursResponse.OperatingTimes != null && operatingHoursResponse.OperatingTimes.Any())
            {
                operatingTimes.AddRange(
                operatingHoursResponse
                    .OperatingTimes
                    .Select(ot => ot));
            }
           
            _operatingTimesManager.SaveOperatingTimes(operatingTimes);
            Logger.InfoFormat("Operating Times: [{0}]", GetOperatingHourString(operatingTimes));
        }
        #endregion

        /// <summary>
        /// Reads the database on every call, since this class keeps no copy of the times.
        /// </summary>
        public IList<OperatingTime> LoadOperatingTimes()
        {
            return _operatingTimesManager.LoadOperatingTimes();
        }
        #endregion

        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                RefreshEveryMinute = null;
                // The null check covers Dispose being called before Initialise, when no manager
                // exists yet.
                _operatingTimesManager?.Dispose();
            }            

            _disposed = true;
        }
        #endregion
        private string GetOperatingHourString(IList<OperatingTime> operatingTimes)
        {
            // The result is a comma-separated list of each time's log string, and it is empty when
            // there are no times.
            return string.Join(", ", operatingTimes.Select(x => x.ToLogString()).ToArray());
        }
    }
}
