using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Elnero.Playback.Client.Shared.Kernel;
using Elnero.Playback.Client.Shared.Logging;
using TorroRen.Common;
using TorroRen.ServiceStack;

namespace TorroRen.DynamicContentRefresh
{
    /// <summary>
    /// Refreshes the cached values of every dynamic content item and design condition from the CMS
    /// in a repeating job named "DynamicContentRefreshService" (the TCP "checkin;dynamic" command
    /// runs it at once), and fills callers' items from that cache.
    /// </summary>
    public class DynamicContentRefreshService : IInitialiseService, IDisposable
    {
        private static readonly ILogger Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public const string JobName = "DynamicContentRefreshService";

        private DynamicContentRefreshManager _manager;
        private KernelJob _refreshJob;
        private bool _disposed;

        string IService.ServiceName
        {
            get { return "TorroRen.DynamicContentRefresh.DynamicContentRefreshService"; }
        }

        void IInitialiseService.Initialise()
        {
            _manager = new DynamicContentRefreshManager();

            var intervalS = ServiceManager.ConfigurationService.GetIntValue("TorroRen.DynamicContentRefresh", "DynamicContentRefreshService.RefreshIntervalSeconds", 300);
            _refreshJob = new KernelJob(JobName);
            _refreshJob.Run.Every.Seconds(intervalS).From(DateTime.Now);
            Scheduling.Scheduler.SubmitJob(_refreshJob, job => Refresh());

            // Content saved by a check-in gets its values right away.
            ServiceManager.NetworkService.OnCheckedIn += (s, e) =>
            {
                if (!e.HasError)
                {
                    Scheduling.Scheduler.TryExecuteJobByName(JobName);
                }
            };
        }

        /// <summary>
        /// Sets each item's Value from the cache; an item with no cached value keeps its own.
        /// </summary>
        public void FillDynamicContentValues(List<DynamicContentRefreshInfo> items)
        {
            var values = _manager.GetDynamicContentValues(items.Select(x => x.PrimaryKeyID).Distinct().ToList());

            foreach (var item in items)
            {
                Tuple<byte[], DateTime> value;
                if (values.TryGetValue(item.PrimaryKeyID, out value))
                {
                    item.Value = value.Item1;
                }
            }
        }

        /// <summary>
        /// Asks the CMS for the current value of every stored item and caches the values it returns.
        /// </summary>
        internal void Refresh()
        {
            try
            {
                var ids = _manager.GetDynamicContent(false).Select(x => x.PrimaryKeyID).Distinct().ToList();
                if (!ids.Any())
                {
                    return;
                }

                var response = ServiceManager.NetworkService.SendRequest(new DynamicContentRefreshRequest { PrimaryKeyIDs = ids }) as DynamicContentRefreshResponse;
                if (response == null || response.HasError || response.DynamicContentRefreshValues == null)
                {
                    Logger.Warn("No dynamic content values were received");
                    return;
                }

                var received = response.DynamicContentRefreshValues
                    .Where(x => x.Value != null)
                    .Select(x => new DynamicContentRefreshInfo { PrimaryKeyID = x.PrimaryKeyID, Value = x.Value })
                    .ToList();

                if (received.Any())
                {
                    _manager.UpdateDynamicContentValues(received);
                }

                Logger.InfoFormat("Refreshed [{0}] of [{1}] dynamic content values", received.Count, ids.Count);
            }
            catch (Exception ex)
            {
                Logger.Error("Error refreshing dynamic content values", ex);
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            if (_refreshJob != null)
            {
                Scheduling.Scheduler.CancelJob(_refreshJob.JobId);
            }

            _manager?.Dispose();
            _disposed = true;
        }
    }
}
