/*
 * Turns takeover messages into zone-playback interruptions, raised as OnRunTakeOver (Override to
 * start, Regular to return to regular content) and OnPrepareTakeOver events. Scheduled
 * override-loop messages come from server responses, the database on zone start, or OnStart, and
 * each becomes up to three one-shot scheduler jobs: prepare 30 seconds before start, override at
 * start, and resume at end. SynchronizeSchedulerJobs reconciles these jobs by id under a lock, so
 * any takeover job whose id is not rebuilt from the passed list gets cancelled. Event-triggered
 * messages arrive through the management command, play at once, and get their own resume job.
 * Initialise must run before OnResponse, because it creates the manager and hooks the command and
 * zone-ready events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Agatha.Common;
using Elnero.Playback.Client.Shared.Collections;
using Elnero.Playback.Client.Shared.DataAccess;
using Elnero.Playback.Client.Shared.EventLog.Enumerations;
using Elnero.Playback.Client.Shared.Kernel;
using Elnero.Playback.Client.Shared.Logging;
using Elnero.Playback.Shared;
using Hardcodet.Scheduling;
using Hyena;
using TorroRen.Common;
using TorroRen.Management;
using TorroRen.Playlist.Interfaces;
using TorroRen.Playlist.Models;
using TorroRen.ServiceStack;
using Player.Core.Services.TakeOverMessage.Interfaces;
using Player.Core.Services.TakeOverMessage.Models;

namespace Player.Core.Services.TakeOverMessage
{
    using TakeOverMessage = Player.Core.Services.TakeOverMessage.Models.TakeOverMessage;
    using TakeOverEventMessage = Player.Core.Services.TakeOverMessage.Models.TakeOverEventMessage;

    public class TakeOverService : IRegisterOnDemandService, IInitialiseService, IRequestResponseService, IDisposable
    {
        /// <summary>
        /// The logger is keyed by the declaring type, which is found by reflection on the running
        /// method.
        /// </summary>
        private static readonly ILogger _logger = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        private bool _disposed;
        public string ServiceName { get { return "Elnero.Splash.Player.TakeOverMessage.TakeOverService"; } }

        /// <summary>
        /// This fixed source id is registered with the event log in the constructor, and
        /// OnRunTakeOverCommand uses it for every entry it writes.
        /// </summary>
        internal static readonly Guid EventSourceID = new Guid("28E59FF7-B7B5-433C-97A0-0E43047DDFD6");
        public event Action<TakeOverInvokeModel> OnRunTakeOver;
        public event Action<Guid> OnPrepareTakeOver;
        /// <summary>
        /// Assigned only in Initialise. A response arriving earlier would dereference null inside
        /// OnResponse, where the exception is caught and logged as a warning.
        /// </summary>
        private ITakeOverMessageManager _takeOverMessageManager;
        /// <summary>
        /// These three names are the only ones GetAllJobsByName looks up, so they mark which
        /// scheduler jobs count as scheduled takeovers. Event resume jobs use "TakeOverEventResume"
        /// and are never touched by the reconciliation.
        /// </summary>
        public const string TakeOverPrepareOverrideName = "TakeOverPrepareOverride";
        public const string TakeOverOverrideName = "TakeOverOverride";
        public const string TakeOverResumeName = "TakeOverResume";
        /// <summary>
        /// GetOverridingTakeOvers drops messages that start this many days or more after now; a
        /// later response can pick them up.
        /// </summary>
        private readonly int MaxDaysAheadForSchedule = 10; // limiting the days ahead.

        /// <summary>
        /// Serialises SynchronizeSchedulerJobs, which is reached from OnResponse,
        /// RescheduleTakeOverOnZoneStart and OnStart.
        /// </summary>
        private readonly object _scheduleTakeoverLock = new object();

        public TakeOverService()
        {
            ServiceManager.EventLogService.RegisterSource(EventSourceID, ServiceName);
        }

        void IInitialiseService.Initialise()
        {
            // The manager must exist before the subscriptions below, since events raised after
            // this point can lead to OnResponse using it.
            _takeOverMessageManager = new TakeOverMessageManager();
            ServiceManager.ManagementService.OnTakeOverEventCommand += TakeOverService_OnRunTakeOverEvent;
            ServiceManager.OnZoneReady += OnStart;
        }

        /// <summary>
        /// Handles a trigger code from management. It loads the event messages for that code that
        /// are active now (StartUTC &lt;= now &lt; EndUTC). Regular cancels the pending resume job
        /// and raises Regular. Override schedules a resume job if none exists and raises Override
        /// with the message's SpotLength.
        /// </summary>
        private void TakeOverService_OnRunTakeOverEvent(InterruptState interruptState, string triggerCode)
        {
            using (var dalc = ServiceManager.DatabaseService.CreateDalc())
            {
                // Captured once, so the filter and the resume-time calculation all use the same
                // instant.
                var currentTime = DateTime.UtcNow;

                var takeOverEventMessageList =
                    TakeOverMessageManager.LoadEvent(dalc, triggerCode, Size.Empty).Where(x => x.StartUTC <= currentTime && x.EndUTC > currentTime);

                if (takeOverEventMessageList == null || !takeOverEventMessageList.Any())
                {
                    return;
                }

                foreach (var takeOverEventMessage in takeOverEventMessageList)
                {
                    // The id always carries PlayType.Resume, so both branches look up the same
                    // job. A Regular trigger therefore finds and cancels the resume job that an
                    // earlier Override trigger scheduled.
                    string jobId = CreateJobIdFromEventMessage(takeOverEventMessage, PlayType.Resume);

                    var job = Scheduling.Scheduler.TryGetJob(jobId); 
                    switch (interruptState)
                    {
                        case InterruptState.Regular:
                            if (job != null)
                            {
                                // Without this cancel, the pending resume job would later raise a
                                // second Regular for a takeover that has already ended.
                                Scheduling.Scheduler.CancelJob(job.JobId);
                            }

                            OnRunTakeOverCommand(new TakeOverInvokeModel(InterruptState.Regular,
                                takeOverEventMessage.ZoneID,
                                takeOverEventMessage.BundleID,
                                takeOverEventMessage.Duration,
                                takeOverEventMessage.TakeOverEventMessageID,
                                ExecutionPriority.EventTriggeredTakeOver,
                                triggerCode)
                            {TakeOverMessage = TakeOverMessage.FromTakeOverEventMessage(takeOverEventMessage)});
                            break;
                        case InterruptState.Override:
                            // Only the first Override trigger schedules a resume job. Repeated
                            // triggers while it is pending do not move the end time.
                            if (job == null)
                            {
                                // The end is the earlier of now + Duration and EndUTC. For
                                // example, at 12:00:00 with Duration 300, an EndUTC of 12:03 gives
                                // 12:03, and an EndUTC of 13:00 gives 12:05.
                                var durationEndTime = currentTime.AddSeconds(takeOverEventMessage.Duration);

                                // Despite its name, this value holds local time, because the
                                // scheduler is given local run times here as in every other
                                // ScheduleTake* call.
                                DateTime takeOverEndTimeUtc =
                                    (takeOverEventMessage.EndUTC > durationEndTime
                                        ? durationEndTime
                                        : takeOverEventMessage.EndUTC).ToLocalTime();

                                ScheduleTakeOverEventJob(takeOverEventMessage, "TakeOverEventResume", StopTakeOverEvent,
                                    takeOverEndTimeUtc, jobId);
                            }

                            OnRunTakeOverCommand(
                                new TakeOverInvokeModel(InterruptState.Override, takeOverEventMessage.ZoneID,
                                    takeOverEventMessage.BundleID, takeOverEventMessage.SpotLength,
                                    takeOverEventMessage.TakeOverEventMessageID,
                                    ExecutionPriority.EventTriggeredTakeOver, triggerCode) { TakeOverMessage= TakeOverMessage.FromTakeOverEventMessage(takeOverEventMessage) });
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// The finaliser takes the non-disposing path.
        /// </summary>
        ~TakeOverService()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only records the disposed state; repeated calls return at once and nothing else is
        /// released.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            _disposed = true;
        }

        /// <summary>
        /// Supplies the request for the request-response pipeline; the matching reply is handled by
        /// OnResponse.
        /// </summary>
        public Request GetRequest()
        {
            return new TakeOverRequest();
        }

        /// <summary>
        /// The whole response is saved through the manager before any filtering. Then only
        /// override-loop messages inside the scheduling window are reconciled with the scheduler.
        /// Any exception is logged as a warning and not rethrown.
        /// </summary>
        public void OnResponse(Response response)
        {
            _logger.Debug("on Response of TakeOver messages");
            try
            {
                if (response is TakeOverResponse typedResponse)
                {
                    _takeOverMessageManager.Save(typedResponse);
                    // The is-pattern already guarantees typedResponse is non-null, so only the
                    // message list can be missing here.
                    if (typedResponse?.TakeOverMessages != null)
                    {
                        List<TakeOverMessage> overridingTakeOversWithFilteredDesigns = GetOverridingTakeOvers(typedResponse);
                        SynchronizeSchedulerJobs(overridingTakeOversWithFilteredDesigns);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Warn("Unexpected error checking for takeover messages", e);
            }

            _logger.Debug("Done checking for takeover messages");
        }

       /// <summary>
       ///   Checks for take overs and re-schedules if needed on zone start
       /// </summary>
#pragma warning disable 1591
        public void RescheduleTakeOverOnZoneStart(Guid zoneId, int width, int height)
#pragma warning restore 1591
            {
                // Rebuilds one zone's takeover jobs from the database while keeping every other
                // zone's jobs. Errors are logged and swallowed.
                _logger.Debug("Reschedule TakeOver messages");
                try
                {
                    using (var dalc = ServiceManager.DatabaseService.CreateDalc())
                    {
                        // clear this zone's TakeOver jobs
                        var allJobs = Scheduling.Scheduler.GetAllJobsByName(TakeOverOverrideName, TakeOverResumeName, TakeOverPrepareOverrideName).ToList();
                        // The zone id is parsed back out of each job's id string by the wrapper,
                        // because the job itself is not queried for its zone.
                        var existingJobs = allJobs.Where(x => new TakeOverMessageJobIdWrapper(x.ManagedJob.JobId).ZoneId == zoneId).ToList();
                        // This zone's takeover jobs are cancelled first, so the zone's messages are
                        // rescheduled entirely from the database.
                        CancelJobs(existingJobs);

                        // schedule the new messages
                        Size size = new Size(width, height);
                        // Only override-loop messages that have not yet ended are rescheduled. The
                        // zone's width and height are passed to the load as a Size.
                        List<TakeOverMessage> scheduledMessages = TakeOverMessageManager.Load(dalc, zoneId, size)
                            .Where(x => x.IsOverrideLoop && x.EndUTC >= DateTime.UtcNow).ToList();
                        // Other zones keep their pending takeovers.
                        scheduledMessages.AddRange(allJobs.Select(x => (x.ManagedJob as KernelJob<TakeOverMessage>)?.Data)
                            .Where(m => m != null && m.ZoneID != zoneId).Distinct());
                        // SynchronizeSchedulerJobs cancels every takeover job whose id is missing
                        // from the list. The other zones' messages are therefore recovered from
                        // their jobs' Data. The up to three jobs of one message share the same
                        // Data object, so Distinct collapses them under reference equality.
                        SynchronizeSchedulerJobs(scheduledMessages);
                    }
                }
                catch (Exception e)
                {
                    _logger.Warn("Unexpected error rescheduling for takeover messages", e);
                }

                _logger.Debug("Takeover messages rescheduled ");
            }

            /// <summary>
            /// Runs when a zone becomes ready. It loads the overriding takeovers for the current
            /// local time and schedules them. There is no try/catch here, so a failure propagates
            /// to whatever raised OnZoneReady.
            /// </summary>
            public void OnStart()
            {
                _logger.Debug("on Restart Takeover messages");
                using (var dalc = ServiceManager.DatabaseService.CreateDalc())
                {
                    var currentTime = DateTime.UtcNow;
                    var overridingTakeOverWithBundles = TakeOverMessageManager.LoadOverridingTOsByTime(dalc,
                            DateTimeUtil.FromDateTime(currentTime.ToLocalTime()), Size.Empty).ToList();

                    if (overridingTakeOverWithBundles == null || !overridingTakeOverWithBundles.Any())
                    {
                        return;
                    }

                    overridingTakeOverWithBundles.ForEach(x =>
                    {
                        // For a takeover already running with more than 5 seconds left, start is
                        // moved to now + 5 s. For example, with start 9:50, end 11:00 and now
                        // 10:00:00, start becomes 10:00:05. If the end is within 5 s, the message
                        // is left unchanged.
                        var assetWaitTime = 5;
                        if (currentTime >= x.StartUTC && x.EndUTC > currentTime.AddSeconds(assetWaitTime))
                        {
                            // This mutates the loaded message objects themselves, and
                            // SynchronizeSchedulerJobs builds job ids and run times from the
                            // adjusted StartUTC.
                            x.StartUTC = currentTime.AddSeconds(assetWaitTime);
                        }
                    });

                    SynchronizeSchedulerJobs(overridingTakeOverWithBundles);
                }
            }

            /// <summary>
            /// Keeps override-loop messages that end after now and start before now +
            /// MaxDaysAheadForSchedule, converts them to TakeOverMessage, then narrows each
            /// message's designs against the response's design list.
            /// </summary>
            private List<TakeOverMessage> GetOverridingTakeOvers(TakeOverResponse typedResponse)
            {
                var currentTime = DateTime.UtcNow;

                // Get all Overriding TakeOvers
                // Get all designs
                var takeOverMessagesList = typedResponse.TakeOverMessages
                    .Where(x => x.IsOverrideLoop && TorroRen.TimeTExtensions.ToDateTime(x.EndUTC) > currentTime &&
                                TorroRen.TimeTExtensions.ToDateTime(x.StartUTC) < currentTime.AddDays(MaxDaysAheadForSchedule)).ToList();
                var designs = typedResponse.Designs;
                var overridingTakeOversWithFilteredDesigns = takeOverMessagesList.Select(Models.Converter.TakeOverMessage).ToList();
                foreach (var takeOverMessage in overridingTakeOversWithFilteredDesigns)
                {
                    // The filter is applied per message to the converted objects, so the returned
                    // list carries the narrowed designs.
                    TakeOverDesignFilter.FilterRelatedDesigns(designs, takeOverMessage);
                }

                return overridingTakeOversWithFilteredDesigns;
            }

            /// <summary>
            /// Reconciles scheduler jobs against the given list. Existing takeover jobs whose ids
            /// are not rebuilt from the list are cancelled, and jobs already present are kept. A
            /// zone that loses a running takeover is told to resume, and missing jobs are
            /// submitted.
            /// </summary>
            private void SynchronizeSchedulerJobs(List<TakeOverMessage> scheduledMessages)
            {
                lock (_scheduleTakeoverLock)
                {
                    // Get existing takeover jobs in scheduler, both override and resume
                    var existingJobs = Scheduling.Scheduler.GetAllJobsByName(TakeOverOverrideName, TakeOverResumeName, TakeOverPrepareOverrideName);

                    // Register the zones in which we schedule new jobs so we can check for current
                    // ongoing jobs that we probably want to take into account when scheduling. 
                    var allAffectedZoneIds = new List<Guid>();

                    // get new jobids from takeover list
                    var newJobIds = new List<string>();
                    var newJobIdsWrapper = new List<TakeOverMessageJobIdWrapper>();
                    scheduledMessages.ForEach(message =>
                    {
                        var overrideJobIdWrapper = new TakeOverMessageJobIdWrapper(message, PlayType.Override, message.StartUTC);
                        var resumeJobIdWrapper = new TakeOverMessageJobIdWrapper(message, PlayType.Resume, message.EndUTC);
                        // The prepare id is built from StartUTC minus 30 seconds, which matches
                        // the prepare run time whenever the start is in the future.
                        var prepareOverrideJobIdWrapper = new TakeOverMessageJobIdWrapper(message, PlayType.Prepare, message.StartUTC.Subtract(new TimeSpan(0,0,30)));

                        newJobIdsWrapper.Add(overrideJobIdWrapper);
                        newJobIdsWrapper.Add(resumeJobIdWrapper);
                        newJobIdsWrapper.Add(prepareOverrideJobIdWrapper);

                        newJobIds.Add(overrideJobIdWrapper.JobId);
                        newJobIds.Add(resumeJobIdWrapper.JobId);
                        newJobIds.Add(prepareOverrideJobIdWrapper.JobId);

                        // A zone can be added several times; ReschedulePossibleCanceledResumeJobs
                        // handles it once via Distinct.
                        allAffectedZoneIds.Add(message.ZoneID);
                    });

                    // Both queries are deferred. jobIdsToKeep is re-evaluated over existingJobs on
                    // every Contains call below, which comes after the cancellations in this
                    // method.
                    var jobIdsToRemove =
                        existingJobs.Where(x => !newJobIds.Contains(x.ManagedJob.JobId)).Select(x => x.ManagedJob.JobId);
                    var jobIdsToKeep =
                        existingJobs.Where(x => newJobIds.Contains(x.ManagedJob.JobId)).Select(x => x.ManagedJob.JobId);
                    var jobIdsToRemoveWrapper = new List<TakeOverMessageJobIdWrapper>();
                    foreach (var jobIdToRemove in jobIdsToRemove)
                    {
                        var jobIdWrapper = new TakeOverMessageJobIdWrapper(jobIdToRemove);
                        Scheduling.Scheduler.CancelJob(jobIdToRemove);
                        // Each cancelled job's wrapper and zone are recorded, so a zone whose jobs
                        // were all removed is still checked for a running takeover.
                        jobIdsToRemoveWrapper.Add(jobIdWrapper);
                        allAffectedZoneIds.Add(jobIdWrapper.ZoneId);
                    }

                    var utcNow = DateTime.UtcNow; 
                    // Keyed by TakeOverMessageID. A missing key yields an empty sequence, so
                    // FirstOrDefault later gives null instead of throwing.
                    var scheduledMessagesLookupDictionary = scheduledMessages.ToLookup(m => m.TakeOverMessageID, m => m);
                    ReschedulePossibleCanceledResumeJobs(jobIdsToRemoveWrapper, newJobIdsWrapper, allAffectedZoneIds, utcNow, scheduledMessagesLookupDictionary);

                    // schedule new jobs
                    scheduledMessages.ForEach(message =>
                    {
                        // Messages without designs get no jobs. Their ids were still counted in
                        // newJobIds, so any jobs they already had were kept, not cancelled.
                        if (message.Designs == null || !message.Designs.Any())
                        {
                            _logger.Warn($"TakeOver message with Id {message.TakeOverMessageID} has no designs for {message.StartUTC}");
                            return;
                        }

                        string overrideJobId = new TakeOverMessageJobIdWrapper(message, PlayType.Override, message.StartUTC).JobId;
                        string resumeJobId = new TakeOverMessageJobIdWrapper(message, PlayType.Resume, message.EndUTC).JobId;
                        string prepareOverrideJobId = new TakeOverMessageJobIdWrapper(message, PlayType.Prepare, message.StartUTC.Subtract(new TimeSpan(0,0,30))).JobId;

                        // if we're currently within the take over's time frame, start the take over ASAP
                        // we're comparing "utcNow" with "message.StartUTC" here because we want the prepare job to be scheduled to run in the past if the takeover start time is in the past.
                        // otherwise it gets scheduled to run now minus 30 seconds, which is not what we want when there is a power outage and we try to resume something that is already in the past 
                        DateTime overrideJobTime = utcNow > message.StartUTC ? utcNow.ToLocalTime() : message.StartUTC.ToLocalTime(); 

                        // A message whose override or resume job is still scheduled is left alone, so a
                        // check-in inside its time frame does not start it a second time.
                        if (jobIdsToKeep.Contains(overrideJobId) || jobIdsToKeep.Contains(resumeJobId))
                        {
                            return;
                        }

                        // Reached only when neither the override nor the resume id was kept, so at
                        // most the prepare job can already exist here.
                        if (!jobIdsToKeep.Contains(prepareOverrideJobId))
                        {
                            // The prepare run time is derived from overrideJobTime, not StartUTC,
                            // so for a takeover already in progress it lands 30 s before now.
                            ScheduleTakeOverJob(message, TakeOverPrepareOverrideName, PrepareTakeOver, overrideJobTime.Subtract(new TimeSpan(0,0,30)), prepareOverrideJobId);
                        }
                        if (!jobIdsToKeep.Contains(overrideJobId))
                        {
                            ScheduleTakeOverJob(message, TakeOverOverrideName, RunTakeOver, overrideJobTime, overrideJobId);
                        }

                        if (!jobIdsToKeep.Contains(resumeJobId))
                        {
                            ScheduleTakeOverJob(message, TakeOverResumeName, StopTakeOver, message.EndUTC.ToLocalTime(), resumeJobId);
                        }
                    });
                }
            }

            /// <summary>
            /// Cancels each job by its id; an empty sequence does nothing.
            /// </summary>
            private void CancelJobs(IEnumerable<JobContext> existingJobs)
            {
                foreach (var jobId in existingJobs.Select(x => x.ManagedJob.JobId))
                {
                    Scheduling.Scheduler.CancelJob(jobId);
                }
            }

            /// <summary>
            /// For each affected zone, it compares the wrapper that FirstExecutingJobWrapperByZone
            /// returns from the removed jobs at now with the one it returns from the new jobs at
            /// now + 2 s. If the removed pick is a Resume but the new pick is not, the running
            /// takeover is treated as unscheduled and the zone is sent back to regular content.
            /// </summary>
            private void ReschedulePossibleCanceledResumeJobs(List<TakeOverMessageJobIdWrapper> jobIdsToRemoveWrapper, List<TakeOverMessageJobIdWrapper> newJobIdsWrapper,
                List<Guid> allAffectedZoneIds, DateTime utcNow, ILookup<Guid, TakeOverMessage> scheduledMessages)
            {
                var jobIdsToRemoveByAffectedZone = TakeOverMessageJobIdWrapper.FirstExecutingJobWrapperByZone(jobIdsToRemoveWrapper, utcNow);
                var newJobIdsToRemoveByAffectedZone = TakeOverMessageJobIdWrapper.FirstExecutingJobWrapperByZone(newJobIdsWrapper, utcNow.AddSeconds(2));

                foreach (var zoneId in allAffectedZoneIds.Distinct())
                {
                    // TryGetValue leaves the wrapper null for a zone with no entry, so the
                    // null-conditional comparisons below simply fail and nothing is raised.
                    jobIdsToRemoveByAffectedZone.TryGetValue(zoneId, out TakeOverMessageJobIdWrapper oldJobIdWrapper);
                    newJobIdsToRemoveByAffectedZone.TryGetValue(zoneId, out TakeOverMessageJobIdWrapper newJobIdWrapper);
                    if (oldJobIdWrapper?.PlayType == PlayType.Resume)
                    {
                        if (newJobIdWrapper?.PlayType != PlayType.Resume)
                        {
                            _logger.Info("Cancelled ongoing takeover as it was detected to have been unscheduled");
                            // The attached message comes from the new list by takeover id and is
                            // null when that takeover was dropped from the list.
                            OnRunTakeOverCommand(new TakeOverInvokeModel(InterruptState.Regular, zoneId,
                                                                        oldJobIdWrapper.BundleId, 0,
                                                                        oldJobIdWrapper.TakeOverId, ExecutionPriority.OverrideTakeOver, null)
                                                                        {TakeOverMessage = scheduledMessages[oldJobIdWrapper.TakeOverId].FirstOrDefault()});
                        }
                    }
                }
            }

            /// <summary>
            /// Produces ids like "&lt;eventId&gt;;&lt;zoneId&gt;;&lt;StartUTC&gt;;Resume". StartUTC
            /// is formatted with the current culture, so the same id must come from this method
            /// both when scheduling and when looking up.
            /// </summary>
            private string CreateJobIdFromEventMessage(TakeOverEventMessage message, PlayType playingType)
            {
                return $"{message.TakeOverEventMessageID.ToString()};{message.ZoneID};{message.StartUTC};{playingType}";
            }

            /// <summary>
            /// Submits a one-shot job at the given local time. The message travels as the job's
            /// Data and is handed back to the callback, and the explicit id lets
            /// SynchronizeSchedulerJobs match and cancel it later.
            /// </summary>
            private void ScheduleTakeOverJob(TakeOverMessage scheduledMessage, string name, Action<KernelJob, TakeOverMessage> callback, DateTime timeToRun, string jobId)
            {
                var job = new KernelJob<TakeOverMessage>(name) {JobId = jobId, Data = scheduledMessage};
                job.Run.From(timeToRun).Once();
                Scheduling.Scheduler.SubmitJob(job, callback);
            }
            /// <summary>
            /// Same as ScheduleTakeOverJob but for event messages. The name given by the caller
            /// keeps these jobs out of GetAllJobsByName's takeover lookups.
            /// </summary>
            private void ScheduleTakeOverEventJob(TakeOverEventMessage message, string name, Action<KernelJob, TakeOverEventMessage> callback, DateTime timeToRun, string jobId)
            {
                var job = new KernelJob<TakeOverEventMessage>(name) { JobId = jobId, Data = message };
                job.Run.From(timeToRun).Once();
                Scheduling.Scheduler.SubmitJob(job, callback);
            }

            /// <summary>
            /// Prepare-job callback. It rechecks the message at run time and raises the prepare
            /// event for the zone only while the takeover has not ended. Errors are logged as
            /// warnings.
            /// </summary>
            private void PrepareTakeOver(KernelJob checkinJob, TakeOverMessage scheduledMessage)
            {
                _logger.Debug("Start preparing override media elements for queueing");

                try
                {
                    // check availability of designs at run time of job 
                    if (!scheduledMessage.IsOverrideLoop)
                    {
                        return;
                    }

                    if (scheduledMessage.Designs == null || !scheduledMessage.Designs.Any())
                    {
                        return;
                    }

                    var utcEnd = scheduledMessage.EndUTC;
                    if (DateTime.UtcNow < utcEnd)
                    {
                        OnPrepareTakeOverCommand(scheduledMessage.ZoneID);
                    }
                }
                catch (Exception e)
                {
                    _logger.Warn("Unexpected error while trying to prepare scheduled takeover", e);
                }
            }

            /// <summary>
            /// Override-job callback. It polls every 3 seconds until a design is available or
            /// EndUTC passes, blocking the scheduler's callback thread meanwhile. For example, with
            /// 10 minutes left and no design ever available, it checks about 200 times and then
            /// logs a warning.
            /// </summary>
            private void RunTakeOver(KernelJob checkinJob, TakeOverMessage scheduledMessage)
            {
                _logger.Debug("Start running take over scheduledMessage " );

                try
                {
                    bool designPlayed = false;
                    // check availability of designs at run time of job 
                    if (!scheduledMessage.IsOverrideLoop)
                    {
                        return;
                    }

                    if (scheduledMessage.Designs == null || !scheduledMessage.Designs.Any())
                    {
                        return;
                    }

                    DateTime utcEnd = scheduledMessage.EndUTC;

                    while (DateTime.UtcNow < utcEnd)
                    {
                        // Availability is judged with local DateTime.Now inside IsDesignAvailable,
                        // while the loop bound compares against UtcNow.
                        if (IsDesignAvailable(scheduledMessage.Designs))
                        {
                            OnRunTakeOverCommand(new TakeOverInvokeModel(InterruptState.Override, scheduledMessage.ZoneID,
                                scheduledMessage.BundleID, scheduledMessage.SpotLength,
                                scheduledMessage.TakeOverMessageID, ExecutionPriority.OverrideTakeOver, null) {TakeOverMessage = scheduledMessage});
                            designPlayed = true;
                            break;
                        }

                        _logger.Debug("TakeOver was not available, with designs " + DesignListToString(scheduledMessage.Designs));
                        // if none of the designs are currently available, sleep and try again 
                        Thread.Sleep(3000);
                    }

                    if (!designPlayed)
                    {
                        _logger.Warn($"Take over scheduled message did not play. Designs were probably not available in bundle {scheduledMessage.BundleID}, take over {scheduledMessage.TakeOverMessageID}");
                    }
                }
                catch (Exception e)
                {
                    _logger.Warn("Unexpected error while trying to run take over scheduledMessage", e);
                }
            }

            /// <summary>
            /// Joins design ids, each followed by ", ", so ids a and b give "a, b, ". A null or
            /// empty list gives an empty string.
            /// </summary>
            private static string DesignListToString(List<IDesign> designs)
            {
                if (designs == null || !designs.Any())
                    return "";

                var sb = new StringBuilder();
                for (var i = 0; i < designs.Count; i++)
                {
                    sb.Append(designs[i].DesignID).Append(", ");
                }

                return sb.ToString();
            }

            /// <summary>
            /// True when at least one design is valid at the current local time and flagged
            /// available. An empty list gives false.
            /// </summary>
            private bool IsDesignAvailable(List<IDesign> designs)
            {
                return
                    designs.Any(
                        design => TakeOverDesignFilter.IsDesignValidAtThisTime(design, DateTime.Now) &&
                                  design.IsAvailable);
            }

            /// <summary>
            /// Resume-job callback. For override-loop messages it raises Regular with length 0,
            /// returning the zone to regular content.
            /// </summary>
            private void StopTakeOver(KernelJob checkinJob, TakeOverMessage scheduledMessage)
            {
                _logger.Debug("Stop take over scheduledMessage and resume regular Layout");

                try
                {
                    // resume regular content
                    if (scheduledMessage.IsOverrideLoop)
                    {
                        OnRunTakeOverCommand(new TakeOverInvokeModel(InterruptState.Regular, scheduledMessage.ZoneID,
                            scheduledMessage.BundleID, 0, scheduledMessage.TakeOverMessageID, ExecutionPriority.OverrideTakeOver, null) { TakeOverMessage = scheduledMessage });
                    }
                }
                catch (Exception e)
                {
                    _logger.Warn(
                        "Unexpected error while trying to stop take over scheduledMessage and resume regular Layout",
                        e);
                }
            }

            /// <summary>
            /// Callback of an event resume job. It raises Regular without checking any flag on the
            /// message.
            /// </summary>
            private void StopTakeOverEvent(KernelJob checkinJob, TakeOverEventMessage message)
            {
                _logger.Debug("Stop event-based take over message and resume regular Layout");

                try
                {
                    // resume regular content
                    OnRunTakeOverCommand(new TakeOverInvokeModel(InterruptState.Regular,
                        message.ZoneID, message.BundleID, 0, message.TakeOverEventMessageID,
                        ExecutionPriority.EventTriggeredTakeOver, null) { TakeOverMessage = TakeOverMessage.FromTakeOverEventMessage(message) });
                }
                catch (Exception e)
                {
                    _logger.Warn(
                        "Unexpected error while trying to stop event-based take over message and resume regular Layout",
                        e);
                }
            }

            /// <summary>
            /// Every state change is written to the event log under EventSourceID before
            /// subscribers run. The write is outside the try, so a failure there reaches the
            /// caller.
            /// </summary>
            private void OnRunTakeOverCommand(TakeOverInvokeModel model)
            {
                ServiceManager.EventLogService.WriteEntry(
                    EventSourceID,
                    LogType.PlayerInformation, Level.Information, model.State.ToString());

                try
                {
                    // A subscriber exception is logged and not rethrown, so scheduler callbacks
                    // and loops carry on. Handlers after a throwing one in the invocation list are
                    // not run.
                    OnRunTakeOver?.Invoke(model);
                }
                catch (Exception ex)
                {
                    _logger.Error("Can not retrieve a valid Interrupt BundleId", ex);
                }
            }

            /// <summary>
            /// Counterpart to OnRunTakeOverCommand for the prepare event, without an event-log
            /// entry.
            /// </summary>
            private void OnPrepareTakeOverCommand(Guid zoneID)
            {
                try
                {
                    OnPrepareTakeOver?.Invoke(zoneID);
                }
                catch (Exception ex)
                {
                    _logger.Error("Can not retrieve a valid Interrupt BundleId", ex);
                }
            }
        }
    }
