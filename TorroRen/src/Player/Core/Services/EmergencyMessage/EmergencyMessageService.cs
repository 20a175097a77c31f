/*
 * Polls a network service for emergency messages and turns each still-pending override message
 * into one-shot scheduler jobs. Each check-in saves the response, builds messages with their
 * matching designs, and hands them to SynchronizeSchedulerJobs. That method compares freshly
 * computed job ids with the jobs already queued, cancels the ones that no longer match, adds the
 * missing ones, and queues an immediate resume for zones whose running message disappeared. The
 * job callbacks raise OnPrepareEmergency and OnRunEmergency and record per-zone override state
 * under a static lock. Initialise must run first, because it creates the manager that check-ins
 * and LastEmergencyMessageCheckInUtcTime use.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using Agatha.Common;
using Elnero.Playback.Client.Shared.Collections;
using Elnero.Playback.Client.Shared.EventLog.Enumerations;
using Elnero.Playback.Client.Shared.Kernel;
using Elnero.Playback.Client.Shared.Kernel.Interfaces;
using Elnero.Playback.Client.Shared.Logging;
using Hardcodet.Scheduling;
using Hyena;
using TorroRen.Common;
using TorroRen.Management;
using TorroRen.ServiceStack;
using Player.Core.Services.EmergencyMessage.Interfaces;
using Player.Core.Services.EmergencyMessage.Models;
using Player.Core.Services.TakeOverMessage.Models;
using TorroRen.Playlist.Interfaces;

namespace Player.Core.Services.EmergencyMessage
{
    #region EmergencyMessageService



    public class EmergencyMessageService : IInitialiseService, IRegisterOnDemandService, IDisposable
    {
        #region Constants
        /// <summary>
        /// Name for immediate resume jobs; CancelOutdatedJobs and CancelJobs skip jobs with this
        /// name, and SynchronizeSchedulerJobs keeps them.
        /// </summary>
        public const string ResumeNormalPlayName = "resumeNormalPlayNow";
        /// <summary>
        /// These three names are how this class finds its own jobs through GetAllJobsByName.
        /// </summary>
        public const string EmergencyMessageOverrideName = "EmergencyOverride";
        public const string EmergencyMessagePrepareOverrideName = "EmergencyPrepareOverride";
        public const string EmergencyMessageResumeName = "EmergencyResume";
        #endregion
        #region Fields
        private static readonly ILogger Logger = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Static, so it is shared by every instance; it guards _zonePlayingEmergencyMessage
        /// between the job callbacks that write it and IsPlayingOverridingEmergencyMessage, which
        /// reads it.
        /// </summary>
        private static readonly object Mutex = new object();
        /// <summary>
        /// Registered as the event-log source in Initialise and used to tag the entries written by
        /// OnRunEmergencyCommand.
        /// </summary>
        private static readonly Guid EventSourceID = new Guid("1ea5965f-9d08-4cf6-936e-b90459257244");

        private bool _disposed;
        /// <summary>
        /// Set to true by RunEmergency when an override fires and to false by StopEmergency; zones
        /// that were never set are absent and read as false.
        /// </summary>
        readonly IDictionary<Guid, bool> _zonePlayingEmergencyMessage = new Dictionary<Guid, bool>();

        private IEmergencyMessageManager _emergencyMessageManager;
        private readonly IExtendedScheduler _scheduler;

        #endregion
        #region Constructor

        /// <summary>
        /// Uses the shared Scheduling.Scheduler; the other constructor lets a caller supply one
        /// instead.
        /// </summary>
        public EmergencyMessageService()
        {
            _scheduler = Scheduling.Scheduler;
        }
        
        public EmergencyMessageService(IExtendedScheduler scheduler)
        {
            _scheduler = scheduler;
        }

        #endregion
        #region Events
        /// <summary>
        /// Raised after each non-null response has been saved, before any jobs are synchronized.
        /// </summary>
        public event EventHandler OnEmergencyMessageCheckedIn;

        /// <summary>
        /// Raised with InterruptState.Override when a message starts and with
        /// InterruptState.Regular when it stops.
        /// </summary>
        public event Action<InterruptState, EmergencyInvokeModel> OnRunEmergency;

        public event Action<Guid> OnPrepareEmergency;
        #endregion
        #region Public Properties
        private static TimeSpan CurrentCheckInInterval
        {
            // The value is read from configuration on every access, so a change applies to the
            // next scheduled check-in; the default "120" gives 120 seconds, and the value must
            // parse as whole seconds.
            get { return new TimeSpan(0, 0, Convert.ToInt32(ServiceManager.ConfigurationService.GetValue("Elnero.Splash.Player.EmergencyMessaging", "EmergencyMessagingService.CheckInIntervalSeconds", "120"))); }
        }

        public string ServiceName
        {
            get { return "Elnero.Splash.Player.EmergencyMessage.EmergencyMessageService"; }
        }
        #endregion

        /// <summary>
        /// The first check-in runs one interval after start-up, not immediately.
        /// </summary>
        void IInitialiseService.Initialise()
        {
            _emergencyMessageManager = new EmergencyMessageManager();
            ServiceManager.EventLogService.RegisterSource(EventSourceID, "Emergency Message");
            var scheduleTime = DateTime.Now.Add(CurrentCheckInInterval);
            ScheduleCheckinJob(scheduleTime);
        }

        /// <summary>
        /// The job runs once; polling continues only because CheckIn submits a new job from its
        /// finally block.
        /// </summary>
        private void ScheduleCheckinJob(DateTime nextCheckIn)
        {
            var checkinJob = new KernelJob("EmergencyMessagingServiceCheckin");
            checkinJob.Run.From(nextCheckIn).Once();
            _scheduler.SubmitJob(checkinJob, CheckIn);
        }

        /// <summary>
        /// Reads through the manager created in Initialise, so it depends on Initialise having run.
        /// </summary>
        public DateTime? LastEmergencyMessageCheckInUtcTime
        {
            get
            {
                return _emergencyMessageManager.GetLastEmergencyMessageCheckInUtcTime();
            }
        }

        /// <summary>
        /// Dispose(false) only sets the disposed flag, so finalization has no other effect.
        /// </summary>
        ~EmergencyMessageService()
        {
            Dispose(false);
        }
        
        private void CheckIn(KernelJob checkinJob)
        {
            Logger.Debug("Checking for emergency messages");
            try
            {
                var request = new EmergencyMessageRequest();
                // A null response, or one of another type, makes the cast yield null, so nothing
                // is saved or scheduled on that pass.
                var response = ServiceManager.NetworkService.SendRequest(request) as EmergencyMessageResponse;

                if (response != null)
                {
                    _emergencyMessageManager.Save(response);
                    RaiseOnEmergencyMessageCheckedIn();

                    // Only override messages whose end is still in the future come back, each with
                    // its designs attached.
                    var scheduledMessages = CreateEmergencyMessages(response);

                    SynchronizeSchedulerJobs(scheduledMessages);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Unexpected error checking for emergency messages", ex);
            }
            finally
            {
                // The next check-in is measured from the end of this one, so runs are spaced by
                // the interval plus the request time, and polling continues even after an
                // exception.
                var scheduleTime = DateTime.Now.Add(CurrentCheckInInterval);
                ScheduleCheckinJob(scheduleTime);
            }
            Logger.Debug("Done checking for emergency messages");
        }

        /// <summary>
        /// The job lookup is by name only, so queued prepare, override and resume jobs for every
        /// zone are cancelled. Afterwards only this zone's stored messages for the given size are
        /// resynchronized.
        /// </summary>
        public void RescheduleEMOnZoneStart(Guid zoneId, int width, int height)
        {
            Logger.Debug("Reschedule emergency messages");
            try
            {
                var existingJobs = _scheduler.GetAllJobsByName(EmergencyMessageOverrideName,   EmergencyMessageResumeName,  EmergencyMessagePrepareOverrideName);
                CancelJobs(existingJobs);

                using (var dalc = ServiceManager.DatabaseService.CreateDalc())
                {
                    var size = new Size(width, height);
                    var messages = EmergencyMessageManager.Load(dalc, zoneId, size);
                    // Uses >= on the end time, whereas CreateEmergencyMessages uses >, so a
                    // message ending exactly now is kept here.
                    var scheduledMessages = messages.Where(x => x.OverrideLoop && x.OverrideLoopEndUTC >= DateTime.UtcNow).ToList();
                    SynchronizeSchedulerJobs(scheduledMessages);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Unexpected error Rescheduling emergency messages", ex);
            }
            Logger.Debug("Emergency messages rescheduled");
        }

        private static List<EmergencyMessage.Models.EmergencyMessage> CreateEmergencyMessages(EmergencyMessageResponse typedResponse)
        {
            var nowUTC = DateTime.UtcNow;
            // The end time arrives in the response's own format and is converted with
            // TimeTExtensions.ToDateTime before it is compared with UTC now.
            var updatedOverrideMessages = typedResponse.EmergencyMessages.Where(x => x.OverrideLoop && TorroRen.TimeTExtensions.ToDateTime(x.OverrideLoopEndUTC) > nowUTC).ToList();
            var designs = typedResponse.Designs;
            var scheduledMessages = updatedOverrideMessages.Select(Models.Converter.Emergency).ToList();
            foreach (var overridingEM in scheduledMessages)
            {
                var currentMessage = overridingEM;
                // ToList runs the lambda inside this iteration. A message whose BundleID matches
                // no design gets an empty list, which makes SynchronizeSchedulerJobs skip it with
                // a warning.
                var listOfDesigns = designs.Where(x => x.BundleID == currentMessage.BundleID).Select(x => (IDesign)TorroRen.Playlist.Models.Converter.Design(x)).ToList();
                overridingEM.Designs = listOfDesigns;
            }
            return scheduledMessages;
        }

        private void RaiseOnEmergencyMessageCheckedIn()
        {
            if (OnEmergencyMessageCheckedIn != null)
            {
                OnEmergencyMessageCheckedIn(this, new EventArgs());
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public bool IsPlayingOverridingEmergencyMessage(Guid zoneID)
        {
            lock (Mutex)
            {
                // Returns false for a zone that has no entry, instead of throwing.
                return _zonePlayingEmergencyMessage.ContainsKey(zoneID) && _zonePlayingEmergencyMessage[zoneID];
            }
        }

        /// <summary>
        /// Only records that disposal happened, so repeat calls return at once.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            _disposed = true;
        }

        /// <summary>
        /// Steps, in order: snapshot the jobs, compute the wanted ids, cancel the others, work out
        /// which ids to keep, resume zones that lost a running message, then schedule what is
        /// missing. Example: M in zone Z runs 10:00–10:30 and the server moves its end to 10:45.
        /// The resume id changes, so the old resume job is cancelled and a new one is queued for
        /// 10:45. The prepare and override ids are unchanged, so those jobs stay.
        /// </summary>
        public void SynchronizeSchedulerJobs(List<EmergencyMessage.Models.EmergencyMessage> scheduledMessages)
        {
            var currentJobsInScheduler = _scheduler.GetAllJobsByName(EmergencyMessageOverrideName, EmergencyMessageResumeName, EmergencyMessagePrepareOverrideName);
            // Captured once so every comparison below uses the same instant.
            var utcNow = DateTime.UtcNow;

            // Ids are computed for every message, including ones skipped below for lacking
            // designs, so their existing jobs are not cancelled.
            var newJobIds = CreateNewJobs(scheduledMessages);
            var jobIdsToRemove = CancelOutdatedJobs(currentJobsInScheduler, newJobIds);
            var jobIdsToKeep = currentJobsInScheduler.Where(x => newJobIds.Contains(x.ManagedJob.JobId) || x.ManagedJob.Name == ResumeNormalPlayName)
                                                     .Select(x => x.ManagedJob.JobId).ToList();
            // Must run after CancelOutdatedJobs, because it works from the ids that call removed.
            StopOutdatedMessages(scheduledMessages, currentJobsInScheduler, utcNow, jobIdsToRemove);

            scheduledMessages.ForEach(message =>
                {
                    if (message.Designs == null || !message.Designs.Any()) 
                    {
                        Logger.Warn(string.Format("Emergency message with Id {0} has no designs", message.EmergencyMessageID));
                        return;
                    }

                    // The offset of -30 seconds matches CreateNewJobs exactly; otherwise the ids
                    // would differ and the jobs would be cancelled and resubmitted on every
                    // check-in.
                    var prepareJobId = CreateJobIdFromMessage(message, PlayType.Prepare, message.OverrideLoopStartUTC.AddSeconds(-30));
                    var overrideJobId = CreateJobIdFromMessage(message, PlayType.Override, message.OverrideLoopStartUTC);
                    var resumeJobId =  CreateJobIdFromMessage(message, PlayType.Resume, message.OverrideLoopEndUTC);

                    // A message already represented in the scheduler is skipped, so repeated
                    // check-ins with unchanged data do not add duplicate jobs: its jobs are all kept,
                    // or its resume is kept and its start has passed (its override has run).
                    // Otherwise only the jobs not kept (a changed start or end, cancelled above) are
                    // scheduled.
                    if (jobIdsToKeep.Contains(resumeJobId) && (jobIdsToKeep.Contains(overrideJobId) || message.OverrideLoopStartUTC <= utcNow)) 
                    {
                        return;
                    }

                    // A start time already in the past means run now. Example: start 09:58 UTC at
                    // 10:00 UTC gives 10:00 converted to local time.
                    var timeToStart = utcNow > message.OverrideLoopStartUTC ? utcNow.ToLocalTime()
                                                                            : message.OverrideLoopStartUTC.ToLocalTime();

                    if (!jobIdsToKeep.Contains(overrideJobId))
                    {
                        // The prepare job is given the same run time as the override; only its id
                        // carries the 30-second offset.
                        ScheduleEmergencyJob(message, EmergencyMessagePrepareOverrideName, PrepareEmergency, timeToStart,                prepareJobId);
                        ScheduleEmergencyJob(message, EmergencyMessageOverrideName,        RunEmergency,     timeToStart,                overrideJobId);
                    }
                    if (!jobIdsToKeep.Contains(resumeJobId))
                    {
                        // The scheduler runs jobs at local times, so the UTC end time is converted
                        // first.
                        ScheduleEmergencyJob(message, EmergencyMessageResumeName,          StopEmergency,    message.OverrideLoopEndUTC.ToLocalTime(), resumeJobId);
                    }
                });
        }

        /// <summary>
        /// For each cancelled job that is not an override and has no linked job in the list, an
        /// immediate resume is queued for its zone. This is skipped for zones where a message in
        /// the new set is running or about to start.
        /// </summary>
        private void StopOutdatedMessages(IEnumerable<EmergencyMessage.Models.EmergencyMessage> scheduledMessages, ThreadSafeList<JobContext> jobs, DateTime utcNow, List<string> jobIdsToRemove)
        {
            var notCanceledResumeSoonJobs = GetResumeForRunningMessages(jobs, jobIdsToRemove);
            if(!notCanceledResumeSoonJobs.Any())  return;

            var padding = 10; // to account for lag on the player and potential scheduling delays
            // Start is tested against a fresh clock plus 10 seconds. Example: a message starting 5
            // seconds from now counts as running, and its zone gets no immediate resume.
            var zonesWithMessageCurrentlyRunning = scheduledMessages.Where(x => x.OverrideLoopStartUTC <= DateTime.UtcNow.AddSeconds(padding) && x.OverrideLoopEndUTC > utcNow)
                                              .Select(x => x.ZoneID)
                                              .ToList();

            foreach (var resumeNow in notCanceledResumeSoonJobs)
            {
                // All is true on an empty list, so when nothing is running every pending resume is
                // scheduled.
                if (zonesWithMessageCurrentlyRunning.All(zoneId => resumeNow.ZoneId != zoneId))
                {
                    ScheduleResumeForRunningMessage(utcNow, resumeNow);
                }
            }
        }

        /// <summary>
        /// Cancels this class's jobs whose ids are not in the new set, leaving ResumeNormalPlayName
        /// jobs alone, and returns the cancelled ids for StopOutdatedMessages.
        /// </summary>
        private List<string> CancelOutdatedJobs(IEnumerable<JobContext> existingJobs, List<string> newJobIds)
        {
            // No deletion required if message data does not change
            var existingJobsShouldBeCancelled = existingJobs.Where(x => !newJobIds.Contains(x.ManagedJob.JobId)
                                                                     && x.ManagedJob.Name != ResumeNormalPlayName).Select(x => x.ManagedJob.JobId)
                                                                                                                   .ToList();
            foreach (var jobId in existingJobsShouldBeCancelled)
            {
                _scheduler.CancelJob(jobId);
            }
            return existingJobsShouldBeCancelled;
        }

        private void CancelJobs(IEnumerable<JobContext> existingJobs)
        {
            // Unlike CancelOutdatedJobs, this cancels every matching job regardless of the new
            // data and returns nothing.
            var existingJobsShouldBeCancelled = existingJobs.Where(x => x.ManagedJob.Name != ResumeNormalPlayName).Select(x => x.ManagedJob.JobId).ToList();
            foreach (var jobId in existingJobsShouldBeCancelled)
            {
                _scheduler.CancelJob(jobId);
            }
        }

        private void ScheduleResumeForRunningMessage(DateTime utcNow, EmergencyMessageJobIdWrapper pendingResume)
        {
            var resumeNow = CreateResumePlayNowJob(pendingResume);
            // The id uses utcNow, so resume jobs created at different instants get different ids.
            ScheduleEmergencyJob(resumeNow, ResumeNormalPlayName, StopEmergency, utcNow.ToLocalTime(), CreateJobIdFromMessage(resumeNow, PlayType.Resume, utcNow));
        }

        /// <summary>
        /// Parses each removed id back into its parts. Override ids are ignored. A prepare or
        /// resume id is returned only when no job in the given list reports IsLinkedJob against it.
        /// </summary>
        private static List<EmergencyMessageJobIdWrapper> GetResumeForRunningMessages(ThreadSafeList<JobContext> jobs, List<string> jobIdsToRemove)
        {
            var notCanceledResumeSoonJobs = new List<EmergencyMessageJobIdWrapper>();
            foreach (var jobId in jobIdsToRemove)
            {
                var id = new EmergencyMessageJobIdWrapper(jobId);
                if (!id.IsOverride)
                {
                    var isCurrentlyPlaying = false;
                    foreach (var job in jobs)
                    {
                        var matchingJob = new EmergencyMessageJobIdWrapper(job.ManagedJob.JobId);
                        if (matchingJob.IsLinkedJob(id))
                        {
                            isCurrentlyPlaying = true;
                        }
                    }

                    if (!isCurrentlyPlaying)
                    {
                        notCanceledResumeSoonJobs.Add(id);
                    }
                }
            }
            return notCanceledResumeSoonJobs;
        }

        private static EmergencyMessage.Models.EmergencyMessage CreateResumePlayNowJob(EmergencyMessageJobIdWrapper pendingResume)
        {
            return new EmergencyMessage.Models.EmergencyMessage { 
                OverrideLoopEndUTC   = DateTime.UtcNow, 
                OverrideLoop         = true, 
                AppendLoop           = false, 
                BundleID             = Guid.Empty, 
                Designs              = new List<IDesign>(), 
                ZoneID               = pendingResume.ZoneId, 
                OverrideLoopStartUTC = DateTime.MinValue, 
                EmergencyMessageID   = pendingResume.EmergencyMessageId,
                SpotLength           = pendingResume.SpotLength
            };
        }

        /// <summary>
        /// Three ids per message, resume, override and prepare, built the same way as in the
        /// SynchronizeSchedulerJobs loop. A change to the message id, zone, start, end, bundle or
        /// spot length produces different ids.
        /// </summary>
        private static List<string> CreateNewJobs(List<EmergencyMessage.Models.EmergencyMessage> scheduledMessages)
        {
            var newJobIds = new List<string>();
            scheduledMessages.ForEach(message => 
            {
                newJobIds.Add(CreateJobIdFromMessage(message, PlayType.Resume,  message.OverrideLoopEndUTC));
                newJobIds.Add(CreateJobIdFromMessage(message, PlayType.Override,message.OverrideLoopStartUTC));
                newJobIds.Add(CreateJobIdFromMessage(message, PlayType.Prepare, message.OverrideLoopStartUTC.AddSeconds(-30)));
            });
            return newJobIds;
        }

        private static string CreateJobIdFromMessage(EmergencyMessage.Models.EmergencyMessage scheduledMessage, PlayType playingType, DateTime timeToRun)
        {
            // The id encodes six values that EmergencyMessageJobIdWrapper later reads back as
            // ZoneId, EmergencyMessageId, SpotLength and IsOverride.
            return EmergencyMessageJobIdWrapper.ToJobId(scheduledMessage.EmergencyMessageID, scheduledMessage.ZoneID, playingType, timeToRun, scheduledMessage.BundleID, scheduledMessage.SpotLength);
        }

        private void ScheduleEmergencyJob(EmergencyMessage.Models.EmergencyMessage scheduledMessage, string name, Action<KernelJob<EmergencyMessage.Models.EmergencyMessage>, EmergencyMessage.Models.EmergencyMessage> callBack, DateTime timeToRun, string jobId)
        {
            // JobId is set explicitly so that queued jobs can be matched against the computed ids.
            var job = new KernelJob<EmergencyMessage.Models.EmergencyMessage>(name) {JobId = jobId, Data = scheduledMessage };
            job.Run.From(timeToRun).Once();
            _scheduler.SubmitJob(job, callBack);
        }

        private void StopEmergency(KernelJob<EmergencyMessage.Models.EmergencyMessage> checkinJob, EmergencyMessage.Models.EmergencyMessage scheduledMessage)
        {
            Logger.Debug("Stop emergency message");
            try
            {
                // Messages without OverrideLoop are ignored; for the others, the Regular state is
                // raised before the zone's flag is cleared.
                if (scheduledMessage.OverrideLoop)
                {
                    OnRunEmergencyCommand(InterruptState.Regular, scheduledMessage, TorroRen.Playlist.Models.ExecutionPriority.OverrideEmergency);
                    lock (Mutex)
                    {
                        _zonePlayingEmergencyMessage[scheduledMessage.ZoneID] = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Unexpected error while trying to stop emergency message", ex);
            }
        }

        private void PrepareEmergency(KernelJob<EmergencyMessage.Models.EmergencyMessage> checkinJob, EmergencyMessage.Models.EmergencyMessage scheduledMessage)
        {
            Logger.Debug("Start preparing override media elements for queueing");
            try
            {
                // Nothing is raised for a message whose end has already passed.
                if (!scheduledMessage.OverrideLoop) return;
                if (scheduledMessage.Designs == null || !scheduledMessage.Designs.Any()) return;

                var overrideLoopEndUTC = scheduledMessage.OverrideLoopEndUTC;
                var emergencyMessageOverridingLoopIsStillRunning = DateTime.UtcNow < overrideLoopEndUTC;
                if (emergencyMessageOverridingLoopIsStillRunning)
                {
                    OnPrepareEmergencyCommand(scheduledMessage.ZoneID);
                }
            }
            catch(Exception ex)
            {
                Logger.Warn("Unexpected error while trying to prepare scheduled emergency Message", ex);
            }
        }

        /// <summary>
        /// Blocks the calling thread, checking every 3 seconds, until a design is on disk or the
        /// end time passes. Example: with end 10:30 and a design arriving at 10:05, the override
        /// fires about 10:05; if nothing arrives by 10:30, nothing is raised and the flag stays
        /// unchanged.
        /// </summary>
        private void RunEmergency(KernelJob<EmergencyMessage.Models.EmergencyMessage> checkinJob, EmergencyMessage.Models.EmergencyMessage scheduledMessage)
        {
            Logger.Debug("Start running emergency message ");
            try
            {
                if(!scheduledMessage.OverrideLoop) return;
                if (scheduledMessage.Designs == null || !scheduledMessage.Designs.Any()) return;

                var overrideLoopEndUTC = scheduledMessage.OverrideLoopEndUTC;
                while (DateTime.UtcNow < overrideLoopEndUTC)
                {
                    if (IsDesignAvailable(scheduledMessage.Designs))
                    {
                        OnRunEmergencyCommand(InterruptState.Override, scheduledMessage, TorroRen.Playlist.Models.ExecutionPriority.OverrideEmergency);
                        lock (Mutex)
                        { 
                            // The flag is set even when an event handler threw, because
                            // OnRunEmergencyCommand logs handler exceptions and does not rethrow
                            // them.
                            _zonePlayingEmergencyMessage[scheduledMessage.ZoneID] = true;
                        }
                        break;
                    }
                    Thread.Sleep(3000);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Unexpected error while trying to run emergency scheduledMessage", ex);
            }
        }

        private bool IsDesignAvailable(List<IDesign> designs)
        {
            // A single design present on disk is enough to start.
            var designIsAvailable = designs.Any(design => ServiceManager.LibraryService.IsDesignOnDisk(design.URN));
            return designIsAvailable;
        }

        private void OnRunEmergencyCommand(InterruptState state, EmergencyMessage.Models.EmergencyMessage message, TorroRen.Playlist.Models.ExecutionPriority executionPriority)
        {
            // Written outside the try, so a logging failure propagates to the calling callback's
            // catch and the event is not raised.
            ServiceManager.EventLogService.WriteEntry(EventSourceID, LogType.Playback, Level.Information, state.ToString());
            try
            {
                if (OnRunEmergency != null)
                    OnRunEmergency(state, new EmergencyInvokeModel { ZoneID = message.ZoneID, BundleID = message.BundleID, DurationInSeconds = message.SpotLength, EmergencyMessageID = message.EmergencyMessageID, ExecutionPriority = executionPriority, EmergencyMessage = message});
            }
            catch (Exception ex)
            {
                Logger.Error("Can not retrieve a valid Interrupt BundleId", ex);
            }
        }

        private void OnPrepareEmergencyCommand(Guid zoneID)
        {
            try
            {
                // Handler exceptions are logged and swallowed, so PrepareEmergency does not see
                // them.
                if (OnPrepareEmergency != null)
                    OnPrepareEmergency(zoneID);
            }
            catch (Exception ex)
            {
                Logger.Error("Can not retrieve a valid Interrupt BundleId", ex);
            }
        }
    }
    #endregion
}
