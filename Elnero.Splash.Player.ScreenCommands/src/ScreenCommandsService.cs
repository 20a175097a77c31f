/*
 * Keeps repeating and one-shot RS232 screen commands in step with per-face command configurations
 * and each face's operating-hours status. Configurations are loaded in Initialise and replaced by
 * each processed OnResponse, and both paths call PropagateCommandChanges, which passes them to the
 * command queue and rebuilds the job schedule. A once-a-minute callback runs CheckCommands, which
 * rebuilds the schedule only when some face's status has flipped. RefreshCommandSchedule creates
 * jobs for repeating commands, queues entry and exit commands once, and cancels unused jobs. When
 * a job fires, QueueCommandFromJob queues its command.
 */
using Agatha.Common;
using Elnero.Playback.Client.Shared.Logging;
using Elnero.Playback.Shared;
using Elnero.Playback.Shared.Attributes;
using Elnero.Playback.Client.Shared.Kernel;
using Elnero.Playback.Client.Shared;
using Elnero.Splash.Player.Extension;
using TorroRen.Common;
using TorroRen.ServiceStack;
using Player.Core.Services.OperatingHours;
using System;
using System.Collections.Generic;
using System.Reflection;
using Hardcodet.Scheduling;
using System.Linq;
using Elnero.Splash.Player.ScreenCommands.Enumerations;
using Mono.Addins;

namespace Elnero.Splash.Player.ScreenCommands
{
    [RequestResponseProviderKey("6D9916D3-DB4B-4624-A304-E65875887CFA")]
    [Extension("/TorroRen/ServiceManager/Service")]
    public class ScreenCommandsService : BaseExtensionService, IRequestResponseService, IExtensionService, IService, IInitialiseService, IDisposable
    {
        #region Construction/destruction

        /// <summary>
        /// Display name registered with EventSourceID in the event log service by the constructor.
        /// </summary>
        private const string EventSource = "RS232 Screeen Commands";
        private static readonly ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Identifier paired with EventSource when the constructor registers the event source.
        /// </summary>
        internal static readonly Guid EventSourceID = new Guid("74A6BE26-77D7-4D87-9A69-1A5ECED9B8B9");
        private ScreenCommandsManager screenCommandsManager;
        /// <summary>
        /// Set by Dispose and tested by CheckCommands under the lock, since the per-minute handler
        /// added in Initialise stays subscribed and ticks can still arrive after disposal.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Registers EventSourceID under the name EventSource; no other setup happens until
        /// Initialise.
        /// </summary>
        public ScreenCommandsService()
        {
            ServiceManager.EventLogService.RegisterSource(EventSourceID, EventSource);
        }

        /// <summary>
        /// Finalizer path: Dispose(false) skips cancelling jobs and disposing the queue and
        /// manager, and only sets the disposed flag.
        /// </summary>
        ~ScreenCommandsService()
        {
            Dispose(false);
        }

        /// <summary>
        /// Must run before the other members: it creates the manager used by Dispose and OnResponse
        /// and sets operatingTimesService, which GetFaceOperatingTimeStatus dereferences.
        /// </summary>
        public void Initialise()
        {
            this.screenCommandsManager = new ScreenCommandsManager();
            // The manager is initialised before configurations are loaded from it.
            this.screenCommandsManager.Initialise(this.ServiceName);

            this.operatingTimesService = ServiceManager.Get<OperatingTimesService>();

            // Loading and applying configurations under the lock keeps a concurrent OnResponse
            // from interleaving with the first schedule build.
            lock (instanceLock)
            {
                configs = screenCommandsManager.LoadCommandConfigurations();
                this.PropagateCommandChanges();
            }

            // Every minute the faces' operating status is re-checked; the schedule is rebuilt only
            // when a status changes.
            this.operatingTimesService.RefreshEveryMinute += (s, e) =>
            {
                this.CheckCommands();
            };
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A second call returns at once. With disposing true, every scheduled job is cancelled and
        /// both lookup maps are cleared before the queue and manager are disposed.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                lock (instanceLock)
                {
                    foreach (var jobsByCommandID in this.scheduledJobsByFaceIDAndCommandID.Values)
                    {
                        foreach (var job in jobsByCommandID.Values)
                        {
                            job.Cancel();
                        }
                    }
                    this.scheduledJobsByFaceIDAndCommandID.Clear();
                    this.commandsByJobID.Clear();
                    // Set inside the lock, so a CheckCommands call waiting on instanceLock sees it
                    // and returns without touching the disposed queue.
                    disposed = true;

                    this.rs232CommandQueue.Dispose();
                    this.screenCommandsManager.Dispose();
                }
            }

            disposed = true;
        }

        #endregion

        public string ServiceName
        {
            get
            {
                return "Elnero.Splash.Player.ScreenCommands.ScreenCommandsService";
            }
        }

        /// <summary>
        /// Explicit IService implementation: callers through an IService reference get this string,
        /// which differs from the public ServiceName passed to the manager in Initialise.
        /// </summary>
        string IService.ServiceName
        {
            get
            {
                return "Elnero.Splash.Player.ScreenCommands.ScreenCommandService";
            }
        }

        #region privates

        /// <summary>
        /// Guards configs, all dictionaries and the queue calls; Monitor locks are reentrant, so
        /// the nested lock statements reached with the lock already held do not deadlock.
        /// </summary>
        private readonly object instanceLock = new object();

        /// <summary>
        /// Current configurations, replaced as a whole by OnResponse; several configurations may
        /// share one face.
        /// </summary>
        private List<ScreenRS232CommandConfiguration> configs = new List<ScreenRS232CommandConfiguration>();
        /// <summary>
        /// Last observed operational status per face, written only when change detection is on; a
        /// face absent here gets no change reported on its first check.
        /// </summary>
        private Dictionary<Guid, bool> faceWasPreviouslyOperational = new Dictionary<Guid, bool>();
        /// <summary>
        /// FaceID to RS232CommandID to the repeating scheduler job; at most one job per face and
        /// command, since CreateJob adds with Dictionary.Add.
        /// </summary>
        private Dictionary<Guid, Dictionary<Guid, KernelJob>> scheduledJobsByFaceIDAndCommandID = new Dictionary<Guid, Dictionary<Guid, KernelJob>>();
        /// <summary>
        /// Reverse lookup from a job's JobId to the configuration and command it was created for,
        /// used by the scheduler callback, which receives only the job; kept in step with
        /// scheduledJobsByFaceIDAndCommandID on every add and remove.
        /// </summary>
        private Dictionary<String, Tuple< ScreenRS232CommandConfiguration, RS232Command>> commandsByJobID = new Dictionary<string, Tuple< ScreenRS232CommandConfiguration, RS232Command>>();
        OperatingTimesService operatingTimesService;
        private RS232CommandQueue rs232CommandQueue = new RS232CommandQueue();
        private void CheckCommands()
        {
            lock (instanceLock)
            {
                if (this.disposed)
                {
                    return;
                }

                // Change detection is on here, which also records each face's current status for
                // the next tick.
                var snapshot = this.GetFaceOperatingTimeStatus(configs, true);
                // If no face flipped since the last tick, the existing jobs are left untouched.
                if (snapshot.Any(f => f.hasOperatingStatusChanged))
                {
                    lock (instanceLock)
                    {
                        this.RefreshCommandSchedule(configs, snapshot);
                    }
                }
            }
        }

        /// <summary>
        /// Per-face result of one status check: whether the face is operational now and whether
        /// that differs from the previous check.
        /// </summary>
        private class FaceStatus
        {
           public Guid faceID{get;set;}
           public bool isOperational{get;set;}
           public bool hasOperatingStatusChanged{get;set;}
        }

        /// <summary>
        /// For all faces listed in snapshot, check if operating times is enabled for the face ID in the config
        /// and determine if the face is operational
        /// </summary>
        private List<FaceStatus> GetFaceOperatingTimeStatus(IList<ScreenRS232CommandConfiguration> snapshot, bool checkForChanges)
        {
            // One status per distinct face, even when several configurations share a face.
            var faceIDs = snapshot.Select(c => c.FaceID).Distinct();
            var faceStatuses = new List<FaceStatus>( faceIDs.Count());

            foreach (var faceID in faceIDs)
            {
                var faceStatus = new FaceStatus();
                faceStatus.faceID = faceID;
                faceStatus.isOperational = operatingTimesService.IsOperational(faceID);

                // Without change detection the stored statuses are neither read nor updated, and
                // hasOperatingStatusChanged stays false.
                if (checkForChanges)
                {
                    lock (instanceLock)
                    {
                        bool previousOperatingStatus;
                        // Example: face F is not operational on one tick and operational on the
                        // next; the first tick only records false, the second compares false with
                        // true, sets changed and stores true.
                        if (faceWasPreviouslyOperational.TryGetValue(faceID, out previousOperatingStatus))
                        {
                            // we have operating time information for the face.
                            faceWasPreviouslyOperational[faceID] = faceStatus.isOperational;
                            faceStatus.hasOperatingStatusChanged = previousOperatingStatus != faceStatus.isOperational;
                        }
                        else
                        {
                            // The first observation reports no change, so entry and exit commands
                            // cannot fire on a face's first check.
                            faceWasPreviouslyOperational.Add(faceID, faceStatus.isOperational);
                            // ignore the case of not having any previous information
                        }
                    }
                }

                faceStatuses.Add(faceStatus);
            }
            return faceStatuses;
        }

        /// <summary>
        /// Brings the job maps in line with the configurations and statuses: qualifying repeating
        /// commands get a job (new, or recreated if cancelled), entry and exit commands are queued
        /// once, and jobs that no longer qualify are cancelled and removed from both maps. Expects
        /// a status for every configured face, which GetFaceOperatingTimeStatus provides when given
        /// the same list.
        /// </summary>
        private void RefreshCommandSchedule(IList<ScreenRS232CommandConfiguration> configurations, List<FaceStatus> faceStatuses)
        {
            var jobsToCancel = new Dictionary<Guid, List<Guid>>();

            // Starts as every face that has jobs; faces seen in a configuration are removed,
            // leaving faces whose jobs must all go.
            var unusedFaces = scheduledJobsByFaceIDAndCommandID.Keys.ToList();

            foreach (var config in configurations)
            {
                var faceID = config.FaceID;
                unusedFaces.Remove(faceID);

                var faceStatus = faceStatuses.FirstOrDefault(f => f.faceID == faceID);

                List<Guid> unusedRS232CommandIDs;
                if (this.scheduledJobsByFaceIDAndCommandID.ContainsKey(faceID))
                {
                    // Starts as every command with a job on this face; each command still
                    // qualifying for repetition is removed below, and what remains is cancelled.
                    unusedRS232CommandIDs = this.scheduledJobsByFaceIDAndCommandID[faceID].Keys.ToList();
                }
                else
                {
                    unusedRS232CommandIDs = new List<Guid>();
                }

                foreach (var command in config.Commands)
                {
                    // A command repeats only with an interval of at least one minute and a trigger
                    // matching the current status: Always, DuringOperatingHours while operational,
                    // or OutsideOperatingHours while not.
                    var scheduleRepetition = command.Interval != null
                        && command.Interval >= 1 // Interval in minutes
                        && (command.TriggerTypeID == ScreenCommandTriggerType.Always
                            || ((faceStatus.isOperational) && (command.TriggerTypeID == ScreenCommandTriggerType.DuringOperatingHours))
                            || (!faceStatus.isOperational) && (command.TriggerTypeID == ScreenCommandTriggerType.OutsideOperatingHours));

                    // Entry and exit commands fire only on the check where the face's status
                    // flipped, so PropagateCommandChanges, which passes no change information,
                    // never queues them.
                    var queueOnce = faceStatus.hasOperatingStatusChanged && ((faceStatus.isOperational) && (command.TriggerTypeID == ScreenCommandTriggerType.EnteredOperatingHours) ||
                        (!faceStatus.isOperational && (command.TriggerTypeID == ScreenCommandTriggerType.ExitedOperatingHours)));

                    if (scheduleRepetition)
                    {
                        // assumption that if during the status check for commands that was using a an older configuration the command did not have an interval but was now
                        // given one, it would not be re-scheduled since now then the command would not be queued.
                        if (!unusedRS232CommandIDs.Contains(command.RS232CommandID))
                        {
                            // No job yet for this face and command, so one is created with its
                            // first run 15 seconds from now.
                            this.CreateJob(command, config);
                            logger.DebugFormat("Scheduled job for RS232 command {0}", command.Name);
                        }
                        else if (this.scheduledJobsByFaceIDAndCommandID[faceID][command.RS232CommandID].State == JobState.Cancelled)
                        {
                            // to reschedule a cancelled job
                            var job = this.scheduledJobsByFaceIDAndCommandID[faceID][command.RS232CommandID];
                            // The cancelled job is removed from both maps first, because
                            // CreateJob's Dictionary.Add would fail on the existing key.
                            this.scheduledJobsByFaceIDAndCommandID[faceID].Remove(command.RS232CommandID);
                            this.commandsByJobID.Remove(job.JobId);

                            this.CreateJob(command, config);
                            logger.DebugFormat("Job was cancelled but still scheduled. Rescheduling a non-cancelled RS232 command job ({0})", command.Name);
                        }

                        // Marks the command as still in use so the cancellation pass below keeps
                        // its job.
                        unusedRS232CommandIDs.Remove(command.RS232CommandID);
                    }
                    else if (queueOnce)
                    {
                        // already have a job and the parameters have changed, we should not schedule a new job, just send the command now
                        // this also signifies that the command has no interval
                        rs232CommandQueue.Queue(faceID, command.RS232CommandID);
                        logger.DebugFormat("RS232 command queued to be executed as soon as possible : {0}", command.Name);
                    }
                }

                List<Guid> previouslyUnusedIDs;
                // Example: two configurations for face F leave {A, B} and {B, C} unused; only the
                // intersection {B} is cancelled, since A and C are still repeated by one
                // configuration.
                if (jobsToCancel.TryGetValue(faceID, out previouslyUnusedIDs))
                {
                    // A command is cancelled only if no configuration for this face still uses it.
                    jobsToCancel[faceID] = previouslyUnusedIDs.Intersect(unusedRS232CommandIDs).ToList();
                }
                else
                {
                    // First configuration seen for this face: its unused list is taken as is, and
                    // is empty for a face with no jobs.
                    jobsToCancel.Add(faceID, unusedRS232CommandIDs);
                }
            }

            // Faces that have jobs but appear in no configuration lose all of them, so an empty
            // configuration list cancels every job.
            foreach (var faceID in unusedFaces)
            {
                Dictionary<Guid, KernelJob> jobsByRS232CommandID;
                if (this.scheduledJobsByFaceIDAndCommandID.TryGetValue(faceID, out jobsByRS232CommandID))
                {
                    jobsToCancel.Add(faceID, jobsByRS232CommandID.Keys.ToList());
                }
            }

            foreach (var faceID in jobsToCancel.Keys)
            {
                foreach (var RS232CommandID in jobsToCancel[faceID])
                {
                    var job = this.scheduledJobsByFaceIDAndCommandID[faceID][RS232CommandID];

                    job.Cancel();
                    this.scheduledJobsByFaceIDAndCommandID[faceID].Remove(RS232CommandID);
                    this.commandsByJobID.Remove(job.JobId);
                }

                // Only faces missing from every configuration are dropped from the outer map; a
                // configured face keeps its inner dictionary even when it ends up empty.
                if (unusedFaces.Contains(faceID))
                {
                    this.scheduledJobsByFaceIDAndCommandID.Remove(faceID);
                }
            }
        }

        /// <summary>
        /// Builds a repeating scheduler job for one command and registers it in both maps; Interval
        /// must have a value, which RefreshCommandSchedule checks before calling.
        /// </summary>
        private void CreateJob(RS232Command command, ScreenRS232CommandConfiguration config)
        {
            var commandJobID = Guid.NewGuid();
            var commandJob = new KernelJob(string.Format("RS232Command : {0}", command.Name));
            commandJob.JobId = commandJobID.ToString();
            // Interval is in minutes and is split into hours and minutes: 135 becomes 2 hours and
            // 15 minutes.
            var commandJobHours = command.Interval.Value / 60;
            var commandJobMinutes = command.Interval.Value % 60;
            commandJob.Interval = new TimeSpan(commandJobHours, commandJobMinutes, 0);
            // First run is 15 seconds from now, with no end time.
            commandJob.Run.From(DateTime.Now.AddSeconds(15)).Until(DateTimeOffset.MaxValue);
            // Each run calls QueueCommandFromJob with this job.
            Scheduling.Scheduler.SubmitJob(commandJob, this.QueueCommandFromJob);

            Dictionary<Guid, KernelJob> jobsByCommandID;
            if (!this.scheduledJobsByFaceIDAndCommandID.TryGetValue(config.FaceID, out  jobsByCommandID))
            {
                jobsByCommandID = new Dictionary<Guid, KernelJob>();
                this.scheduledJobsByFaceIDAndCommandID.Add(config.FaceID, jobsByCommandID);
            }
            // Add throws if this face already has a job for the command, which is why callers
            // remove any old job first.
            jobsByCommandID.Add(command.RS232CommandID, commandJob);
            this.commandsByJobID.Add(commandJob.JobId, new Tuple< ScreenRS232CommandConfiguration, RS232Command>(config, command));
        }

        /// <summary>
        /// Scheduler callback: queues the job's command for its face, then either resumes the job
        /// with its interval or cancels it.
        /// </summary>
        public void QueueCommandFromJob(Elnero.Playback.Client.Shared.Kernel.KernelJob job)
        {
            // The job is paused first and stays paused if its command cannot be found below.
            job.Pause();

            Tuple<ScreenRS232CommandConfiguration, RS232Command> commands = null;

            lock (instanceLock)
            {
                this.commandsByJobID.TryGetValue(job.JobId, out commands);

                // A job removed from commandsByJobID by a schedule rebuild or Dispose ends here:
                // it stays paused and no command is sent.
                if (commands == null)
                {
                    logger.Warn("Did not find command for RS232 job when it was scheduled to run. Cannot run command. ");
                    return;
                }

                rs232CommandQueue.Queue(commands.Item1.FaceID, commands.Item2.RS232CommandID);

                // The interval comes from the command stored with the job at CreateJob and is
                // split the same way: 90 becomes 1 hour 30 minutes.
                if (commands.Item2.Interval.HasValue)
                {
                    var commandInterval = commands.Item2.Interval.Value;
                    var jobHours = commandInterval / 60;
                    var jobMinutes = commandInterval % 60;

                    job.Interval = new TimeSpan(jobHours, jobMinutes, 0);
                    job.Resume();
                }
                else
                {
                    // since the command no longer has an interval, and therefore will not be rescheduled, we can cancel the job safely
                    job.Cancel();
                    logger.DebugFormat("RS232 command no longer has an interval : {0}. Job cancelled", commands.Item2.Name);
                }
            }
        }

        #endregion

        #region IRequestResponseService Members

        public Request GetRequest()
        {
            // Wraps an empty ScreenCommandRequest with CreateRequest.
            var request = CreateRequest(new ScreenCommandRequest());
            return request;
        }

        public void OnResponse(Response response)
        {
            var r = this.UnpackResponse<ScreenCommandResponse>(response);

            // A null or unprocessed response leaves the current configurations and schedule
            // unchanged.
            if (r != null && r.WasProcessed)
            {
                lock (instanceLock)
                {
                    // A null list is treated as empty, which cancels every scheduled job in the
                    // rebuild.
                    if (r.Rs232CommandConfigurations != null)
                    {
                        this.configs = r.Rs232CommandConfigurations;
                    }
                    else
                    {
                        this.configs = new List<ScreenRS232CommandConfiguration>();
                    }
                    // The schedule is rebuilt before the manager receives the new list.
                    this.PropagateCommandChanges();
                    screenCommandsManager.UpdateCommandsAndConfiguration(configs);
                }
            }
        }

        /// <summary>
        /// Applies the current configs without change detection: the queue gets the new list first,
        /// then jobs are created, recreated or cancelled against the current operational status.
        /// Entry and exit commands are not queued here, and the stored per-face statuses are left
        /// untouched.
        /// </summary>
        private void PropagateCommandChanges()
        {
            lock (instanceLock)
            {
                this.rs232CommandQueue.UpdateConfigs(configs);

                var commandStatuses = this.GetFaceOperatingTimeStatus(configs, false);
                this.RefreshCommandSchedule(configs, commandStatuses);
            }
        }
        #endregion
    }
}
