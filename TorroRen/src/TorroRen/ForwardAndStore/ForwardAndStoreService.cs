/*
 * Runs a repeating forward-and-store refresh through the kernel scheduler and exposes the stored
 * file records to the rest of the player. Initialise builds the repository and manager from
 * configuration, then waits for ServiceManager to start before scheduling the first refresh 30
 * seconds later. Each refresh either purges and synchronises files (server mode) or, behind a
 * cloud extender, requests due files and saves them. It then raises OnForwardAndStoreRefreshed and
 * submits a one-shot job for the next run. With the rescheduling flag on, refreshes run on a
 * background thread, and a timer reschedules them when none has been scheduled for three
 * intervals.
 */
using Elnero.Playback.Client.Shared.Communication;
using Elnero.Playback.Client.Shared.Communication.Ftp;
using Elnero.Playback.Client.Shared.Communication.Interfaces;
using Elnero.Playback.Client.Shared.EventLog;
using Elnero.Playback.Client.Shared.EventLog.Enumerations;
using Elnero.Playback.Client.Shared.ForwardAndStore;
using Elnero.Playback.Client.Shared.ForwardAndStore.Interfaces;
using Elnero.Playback.Client.Shared.ForwardAndStore.Models;
using Elnero.Playback.Client.Shared.Kernel;
using Elnero.Playback.Client.Shared.Logging;
using Elnero.Playback.Shared.Helpers;
using Hardcodet.Scheduling;
using TorroRen.Common;
using TorroRen.Database;
using TorroRen.Library;
using TorroRen.Playlist.Interfaces;
using TorroRen.ServiceStack;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;

namespace TorroRen.ForwardAndStore
{
    public class ForwardAndStoreService : IInitialiseService, IService, IRegisterOnDemandService, IDisposable
    {
        private static readonly ILogger Logger = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Fixed identity registered in the constructor and reused by PlayerEventLogger and every
        /// WriteEntry, so all entries from this service share one event source.
        /// </summary>
        internal static readonly Guid EventSourceID = new Guid("630F468A-8EAA-45B6-AC75-8DCD6D866EF6");
        /// <summary>
        /// Guards Dispose so the timer is stopped and disposed at most once.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Both collaborators are created in Initialise and stay null until then, so the properties
        /// and public methods that use them throw NullReferenceException if called earlier.
        /// </summary>
        private IForwardAndStoreRepository _forwardAndStoreRepository;
        private IForwardAndStoreManager _forwardAndStoreManager;

        /// <summary>
        /// Holds the thread started by the latest RefreshInNewThread call; it is replaced on each
        /// run and read by RescheduleRefreshJob to decide between aborting and scheduling.
        /// </summary>
        private Thread _refreshThread;
        /// <summary>
        /// Created only when the rescheduling flag is true at start-up; otherwise it stays null and
        /// Dispose skips it.
        /// </summary>
        private System.Timers.Timer _checkingRefreshTimer;

        /// <summary>
        /// Raised inside the try block, so it fires only when the refresh steps before it did not
        /// throw.
        /// </summary>
        public event EventHandler OnForwardAndStoreRefreshed;

        #region IService Members

        string IService.ServiceName => "TorroRen.ForwardAndStore.ForwardAndStoreService";

        /// <summary>
        /// Planned run time of the most recently submitted job, not the time it actually ran; it
        /// starts at construction time and is what the watchdog measures lateness against.
        /// </summary>
        private DateTime _lastScheduledRefreshTime = DateTime.Now;

        #endregion IService Members

        #region Constructors

        public ForwardAndStoreService()
        {
            // Registering here, before Initialise, makes the source known before any error entry
            // can be written.
            ServiceManager.EventLogService.RegisterSource(EventSourceID, ((IService)this).ServiceName);
        }

        ~ForwardAndStoreService()
        {
            // false keeps the finalizer from touching the timer, which is a managed object that
            // may already be finalised.
            Dispose(false);
        }

        #endregion Constructors

        #region IForwardAndStoreService Members

        public int LongestDesignDurationMs => _forwardAndStoreManager.LongestDesignDurationMs;

        public DateTime? LastForwardAndStoreRefreshUtcTime => _forwardAndStoreManager.GetLastRefreshUtcTime();

        /// <summary>
        /// Every access re-reads configuration, so changes take effect on the next refresh;
        /// Convert.ToBoolean throws FormatException for any text other than true or false.
        /// </summary>
        public bool IsServerEnabled => Convert.ToBoolean(ServiceManager.ConfigurationService.GetValue("TorroRen.ForwardAndStore", "ForwardAndStoreService.IsServerEnabled", "false"));

        public bool UseFluentFtp => Convert.ToBoolean(ServiceManager.ConfigurationService.GetValue("TorroRen.ForwardAndStore", "ForwardAndStoreService.UseFluentFtp", "false"));

        public bool UseOutOfProcessFluentFtpOnLinux => Convert.ToBoolean(ServiceManager.ConfigurationService.GetValue("TorroRen.ForwardAndStore", "ForwardAndStoreService.UseOutOfProcessFluentFtpOnLinux", "false"));

        public bool UseModify => Convert.ToBoolean(ServiceManager.ConfigurationService.GetValue("TorroRen.ForwardAndStore", "ForwardAndStoreService.UseModify", "false"));

        public string FtpProxyHost => ServiceManager.ConfigurationService.GetValue("TorroRen.ForwardAndStore", "ForwardAndStoreService.FtpProxyHost");

        /// <summary>
        /// Defaults to -1 when no proxy port is configured.
        /// </summary>
        public int FtpProxyPort => Convert.ToInt32(ServiceManager.ConfigurationService.GetValue("TorroRen.ForwardAndStore", "ForwardAndStoreService.FtpProxyPort", "-1"));

        public string FtpProxyUsername => ServiceManager.ConfigurationService.GetValue("TorroRen.ForwardAndStore", "ForwardAndStoreService.FtpProxyUsername");

        public string FtpProxyPassword => ServiceManager.ConfigurationService.GetValue("TorroRen.ForwardAndStore", "ForwardAndStoreService.FtpProxyPassword");

        public bool IsReschedulingFixEnabled => Convert.ToBoolean(ServiceManager.ConfigurationService.GetValue("TorroRen.ForwardAndStore", "ForwardAndStoreService.ForwardAndStoreReschedulingFix", "false"));

        public bool IsExtraLoggingEnabled => Convert.ToBoolean(ServiceManager.ConfigurationService.GetValue("TorroRen.ForwardAndStore", "ForwardAndStoreService.ForwardAndStoreExtraLogging", "false"));

        /// <summary>
        /// Configured in seconds, for example the default 120 gives two minutes; it is re-read on
        /// each access, so the watchdog timer keeps the period it had when created.
        /// </summary>
        private static TimeSpan DefaultInterval => new TimeSpan(0, 0, Convert.ToInt32(ServiceManager.ConfigurationService.GetValue("TorroRen.ForwardAndStore", "ForwardAndStoreService.ContentUpdateInterval", "120")));

        #endregion IForwardAndStoreService Members

        #region IInitialiseService Members

        void IInitialiseService.Initialise()
        {
            // The repository works on the player's database file and is shared with the manager
            // built below.
            _forwardAndStoreRepository = new ForwardAndStoreRepository(DatabaseService.DatabaseFile, Logger, IsExtraLoggingEnabled);

            var playerEventLogger = new PlayerEventLogger(ServiceManager.EventLogService, EventSourceID);

            FtpHelperConfiguration ftpHelperConfiguration;
            // A configuration value that fails to convert is written to the console and rethrown,
            // so Initialise fails instead of running with partial FTP settings.
            try
            {
                ftpHelperConfiguration = new FtpHelperConfiguration
                {
                    UseFluentFtp = this.UseFluentFtp,
                    UseOutOfProcessFluentFtp = this.UseOutOfProcessFluentFtpOnLinux,
                    UseModify = this.UseModify,
                    ProxyHost = this.FtpProxyHost,
                    ProxyPort = this.FtpProxyPort,
                    ProxyUsername = this.FtpProxyUsername,
                    ProxyPassword = this.FtpProxyPassword,
                    WithExtraLogs = this.IsExtraLoggingEnabled
                };

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
            _forwardAndStoreManager = new ForwardAndStoreManager(_forwardAndStoreRepository, new FtpHelperFactory(Logger, ftpHelperConfiguration), Logger, playerEventLogger, IsExtraLoggingEnabled);

            // Scheduling is deferred until all services have started, because a refresh calls the
            // playlist and network services.
            ServiceManager.OnStarted += (sender, args) =>
            {
                DateTime startTime = DateTime.Now.AddSeconds(30);
                ScheduleRefreshJob(startTime);

                if (IsReschedulingFixEnabled)
                {
                    // The flag is read once here, so enabling it later at runtime does not start
                    // the watchdog.
                    SetCheckingRefreshTimer();
                }
            };
        }

        #endregion IInitialiseService Members

        private void ScheduleRefreshJob(DateTime nextExecution)
        {
            // The job name is the key both for submitting and for the duplicate check below.
            var jobName = "ForwardAndStore.Refresh";

            if (IsReschedulingFixEnabled)
            {
                // When a job with this name is still registered, this returns without touching
                // _lastScheduledRefreshTime, so a stuck job keeps aging until the watchdog sees it
                // as overdue.
                var currentJobs = Scheduling.Scheduler.GetAllJobsByName(jobName);
                // need to check if the next refresh/job is still in-progress or not.
                // If yes, don't schedule a new refresh job.
                if (currentJobs.Any())
                {
                    return;
                }
            }

            var job = new KernelJob(jobName);
            // The job runs only once, so each run must submit its successor; that is why both
            // refresh methods schedule in their finally blocks.
            job.Run.From(nextExecution).Once();

            // With the flag on, the scheduler only starts a thread and returns, so a hung refresh
            // no longer blocks the scheduler job and can be aborted.
            var refreshMethod = IsReschedulingFixEnabled ? (Action<KernelJob>)RefreshInNewThread : Refresh;

            Scheduling.Scheduler.SubmitJob(job, refreshMethod);
            _lastScheduledRefreshTime = nextExecution;
            // The local planned time is logged converted to UTC.
            Logger.InfoFormat("Next Forward And Store Refresh scheduled (UTC [{0}])", nextExecution.ToUniversalTime());
        }

        /// <summary>
        /// Runs on the scheduler's thread; when neither server mode nor a cloud extender applies,
        /// it only raises the event. The finally block always submits the next job, whether or not
        /// the work succeeded.
        /// </summary>
        private void Refresh(KernelJob job)
        {
            try
            {
                if (IsServerEnabled)
                {
                    PurgeOrphanedRecords();
                    SynchronizeFiles();
                }
                else if (ServiceManager.NetworkService.IsBehindCloudExtender)
                {
                    SendForwardAndStoreRequest();
                }

                RaiseOnForwardAndStoreRefreshed();
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected error checking for forward and store files", ex);
                ServiceManager.EventLogService.WriteEntry(EventSourceID, LogType.Software, Level.Error, "Unexpected error checking for forward and store files", ex);
            }
            finally
            {
                // Regardless if there is an exception or not, schedule a new refresh job in any case.
                TimeSpan nextInterval = GetNextInterval();

                ScheduleRefreshJob(DateTime.Now.Add(nextInterval));
            }
        }

        /// <summary>
        /// Returns as soon as the thread starts; the next job is submitted by the thread itself
        /// when its work ends or is aborted.
        /// </summary>
        private void RefreshInNewThread(KernelJob job)
        {
            _refreshThread = new Thread(() =>
            {
                try
                {
                    if (IsServerEnabled)
                    {
                        PurgeOrphanedRecords();
                        SynchronizeFiles();
                    }
                    else if (ServiceManager.NetworkService.IsBehindCloudExtender)
                    {
                        SendForwardAndStoreRequest();
                    }

                    RaiseOnForwardAndStoreRefreshed();
                }
                catch (ThreadAbortException ex)
                {
                    Logger.Error("The refresh thread is aborted to reschedule a new refresh job.", ex);
                }
                catch (Exception ex)
                {
                    Logger.Error("Unexpected error checking for forward and store files", ex);
                    ServiceManager.EventLogService.WriteEntry(EventSourceID, LogType.Software, Level.Error, "Unexpected error checking for forward and store files", ex);
                }
                finally
                {
                    // Regardless if there is an exception or not, schedule a new refresh job in any case.
                    TimeSpan nextInterval = GetNextInterval();

                    ScheduleRefreshJob(DateTime.Now.Add(nextInterval));
                }
            });
            // A background thread does not keep the process alive at shutdown.
            _refreshThread.IsBackground = true;
            _refreshThread.Start();
        }

        private void SetCheckingRefreshTimer()
        {
            // The check runs once per configured interval, for example every 120 seconds by
            // default.
            _checkingRefreshTimer = new System.Timers.Timer(DefaultInterval.TotalMilliseconds);
            _checkingRefreshTimer.Elapsed += CheckLastScheduledRefresh;
            // AutoReset keeps the check repeating until Dispose stops the timer.
            _checkingRefreshTimer.AutoReset = true;
            _checkingRefreshTimer.Enabled = true;
        }

        /// <summary>
        /// Runs on a thread-pool thread from System.Timers, concurrently with the scheduler and any
        /// refresh thread.
        /// </summary>
        private void CheckLastScheduledRefresh(object sender, ElapsedEventArgs e)
        {
            TimeSpan currentInterval = GetNextInterval();
            TimeSpan minutesSinceLastSchedule = DateTime.Now - _lastScheduledRefreshTime;
            // Example: a 120-second interval gives 360 seconds, so a refresh is forced once more
            // than six minutes have passed since the last planned run time.
            TimeSpan tooMuch = new TimeSpan(0, 0, (int)currentInterval.TotalSeconds * 3); // 3 times(3x) overdue

            if (minutesSinceLastSchedule > tooMuch)
            {
                Logger.Info($"It is {minutesSinceLastSchedule.TotalMinutes:F} mins since last " +
                    $"scheduled F&S refresh. Reschedule the next one.");
                RescheduleRefreshJob();
            }
        }

        /// <summary>
        /// An idle or finished thread means nothing is running, so a job is submitted for now; a
        /// live thread is aborted instead and its own finally block submits the next job.
        /// </summary>
        private void RescheduleRefreshJob()
        {
            // Copied to a local so a new run replacing the field cannot change which thread is
            // checked and aborted.
            var refreshThread = _refreshThread;
            if (refreshThread == null || !refreshThread.IsAlive)
            {
                ScheduleRefreshJob(DateTime.Now);
                return;
            }

            try
            {
                // On runtimes without thread abort, this throws PlatformNotSupportedException and
                // the stuck thread keeps running while a new job is still submitted.
                refreshThread.Abort(); // refresh may stuck so it needs to be killed directly.
            }
            catch (PlatformNotSupportedException ex)
            {
                Logger.Error("The refresh thread cannot be aborted on this platform.", ex);
                ScheduleRefreshJob(DateTime.Now);
            }
        }

        private void PurgeOrphanedRecords()
        {
            if (IsExtraLoggingEnabled)
            {
                Logger.DebugFormat($"[F&S Extra Logging]: start purging orphaned records");
            }

            // Both the designs with forward and store and the programmatic designs are mapped to
            // manager models, together with the default interval.
            var designsWithForwardAndStore = ServiceManager.PlaylistService.GetDesignsWithForwardAndStore();
            var programmaticDesigns = ServiceManager.PlaylistService.GetProgrammaticDesigns();

            _forwardAndStoreManager.PurgeOrphanedRecords(ModelMapper.ConvertFrom(designsWithForwardAndStore).ToList(), ModelMapper.ConvertFrom(programmaticDesigns).ToList(), DefaultInterval);

            if (IsExtraLoggingEnabled)
            {
                Logger.DebugFormat($"[F&S Extra Logging]: finish purging orphaned records");
            }
        }

        /// <summary>
        /// Client-side path: the network request is sent only when the manager reports at least one
        /// design due for refresh, so a quiet cycle makes no call.
        /// </summary>
        private void SendForwardAndStoreRequest()
        {
            var designsWithForwardAndStore = ServiceManager.PlaylistService.GetDesignsWithForwardAndStore();
            var programmaticDesigns = ServiceManager.PlaylistService.GetProgrammaticDesigns();

            if (_forwardAndStoreManager.GetDesignsWithForwardAndStoreInfoDueToRefresh(ModelMapper.ConvertFrom(designsWithForwardAndStore).ToList(), ModelMapper.ConvertFrom(programmaticDesigns).ToList(), DefaultInterval).Any())
            {
                Logger.Debug("Checking for forward and store files");

                var request = new ForwardAndStoreRequest();
                // The as-cast yields null both for a null reply and for a reply of another type,
                // and both are handled by the check below.
                var response = ServiceManager.NetworkService.SendRequest(request) as ForwardAndStoreResponse;

                if (response == null)
                {
                    Logger.DebugFormat("Unable to deserialize the response.");
                    return;
                }

                if (response.HasError)
                {
                    // Only the message of the remote error is carried into the logged exception.
                    Logger.Error("Error while sending forward and store request.", new Exception(response.Exception.Message));
                    return;
                }

                // Each server record is copied into a manager model; the protocol text is parsed
                // case-insensitively, with Protocol.Ftp passed as the fallback value.
                _forwardAndStoreManager.SaveForwardAndStoreFiles(response.ForwardAndStoreFiles.Select(x => new Elnero.Playback.Client.Shared.ForwardAndStore.Models.ForwardAndStoreFile
                {
                    FileID = x.FileID,
                    FtpServer = x.FTPServer,
                    FtpUsername = x.FTPUsername,
                    FtpPassword = x.FTPPassword,
                    FtpDirectory = x.FTPDirectory,
                    Protocol = EnumHelper.Parse(x.Protocol, true, Protocol.Ftp),
                    LocalFolder = x.LocalFolder,
                    Checksum = x.Checksum,
                    FileName = x.FileName,
                    LastModifiedOnUtc = x.LastModifiedOnUtc,
                    GetFileInfo = x.GetFileInfo,
                    DurationInMs = x.DurationInMs,
                    Height = x.Height,
                    Width = x.Width
                }).ToList(), true, true);

                Logger.Debug("Done checking for forward and store files");
            }
        }

        /// <summary>
        /// Server-mode path, which runs after PurgeOrphanedRecords so stale records are gone before
        /// files are synchronised.
        /// </summary>
        private void SynchronizeFiles()
        {
            var designsWithForwardAndStore = ServiceManager.PlaylistService.GetDesignsWithForwardAndStore();
            var programmaticDesigns = ServiceManager.PlaylistService.GetProgrammaticDesigns();

            Logger.Info("Synchronizing forward and store files.");
            _forwardAndStoreManager.SyncForwardAndStoreFiles(ModelMapper.ConvertFrom(designsWithForwardAndStore).ToList(), ModelMapper.ConvertFrom(programmaticDesigns).ToList(), DefaultInterval);
        }

        /// <summary>
        /// The manager derives the interval from the current designs, with DefaultInterval passed
        /// as the base; the watchdog threshold is three times this value.
        /// </summary>
        private TimeSpan GetNextInterval()
        {
            var designsWithForwardAndStore = ServiceManager.PlaylistService.GetDesignsWithForwardAndStore();

            return _forwardAndStoreManager.GetNextInterval(ModelMapper.ConvertFrom(designsWithForwardAndStore).ToList(), DefaultInterval);
        }

        /// <summary>
        /// Handlers run synchronously on whichever thread did the refresh, either the scheduler's
        /// thread or the background refresh thread.
        /// </summary>
        private void RaiseOnForwardAndStoreRefreshed()
        {
            if (OnForwardAndStoreRefreshed != null)
            {
                OnForwardAndStoreRefreshed(this, new EventArgs());
            }
        }

        /// <summary>
        /// Reads straight from the repository and maps the records, without going through the
        /// manager.
        /// </summary>
        public IEnumerable<IForwardAndStoreFile> GetForwardAndStoreFiles()
        {
            return ModelMapper.ConvertFrom(_forwardAndStoreRepository.GetForwardAndStoreFiles());
        }

        public void SaveForwardAndStoreFiles(List<Guid> filesToDelete, List<IForwardAndStoreFile> filesToUpdate, List<IForwardAndStoreFile> allFiles)
        {
            // The IDs to delete pass through unchanged, while the update and full lists are mapped
            // to manager models.
            _forwardAndStoreManager.SaveForwardAndStoreFiles(filesToDelete, ModelMapper.ConvertFrom(filesToUpdate).ToList(), ModelMapper.ConvertFrom(allFiles).ToList());
        }

        public void SetFilesAsDownloaded(List<IForwardAndStoreFile> files)
        {
            _forwardAndStoreManager.SetFilesAsDownloaded(ModelMapper.ConvertFrom(files).ToList());
        }

        #region IDisposable members

        public void Dispose()
        {
            // SuppressFinalize follows the managed cleanup because it already did what the
            // finalizer would do.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the watchdog timer is released; an already submitted job and a running refresh
        /// thread are left as they are.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (this._disposed)
                return;

            if (disposing && _checkingRefreshTimer != null)
            {
                _checkingRefreshTimer.Stop();
                _checkingRefreshTimer.Dispose();
            }

            this._disposed = true;
        }

        #endregion IDisposable members
    }
}
