/*
 * Runs the master and slave sides of a zone's playback pipeline. On a master, a queue thread
 * (Master_QueueNext) takes the next execution from the shared playlist or from a buffer of
 * programmatic ads. When there is no time left to validate HTML, it can put the previous spot or a
 * fallback in its place. It then queues the execution in the view and releases a play thread
 * (Master_PlayNext), which plays it and reopens the queue; the two threads hand off through reset
 * events held in _masterStuff. With player sync on, each queue, play, interrupt and playlist
 * generation is broadcast over UDP, and slaves rebuild the matching execution from their own
 * playlist through Slave_Queue and Slave_Play, falling back to unsynchronized or default content.
 * The timer callbacks at the end promote a slave when the master's heartbeats or play commands
 * stop arriving.
 */
namespace TorroRen.GUI.Presenters
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Timers;
    using Elnero.Playback.Client.Shared.Enumerations;
    using Elnero.Playback.Client.Shared.EventLog.Enumerations;
    using Elnero.Playback.Client.Shared.Programmatic.Helpers;
    using Elnero.Playback.Client.Shared.Programmatic.Models;
    using TorroRen.Client.Exceptions;
    using TorroRen.Client.PlaybackUtilities;
    using TorroRen.Client.Sync;
    using TorroRen.GUI.Utilities;
    using TorroRen.Library;
    using TorroRen.Management;
    using TorroRen.Playlist.Interfaces;
    using TorroRen.Playlist.Models;
    using TorroRen.ServiceStack;
    using Level = Elnero.Playback.Client.Shared.EventLog.Enumerations.Level;
    using Spot = TorroRen.Playlist.Models.Spot;

    public partial class ZonePresenter 
    {

        /// <summary>
        /// Counts finished events that arrive for an execution whose completion was already
        /// consumed; it is raised with Interlocked from the progress handler, and only a few chosen
        /// counts are written to the event log.
        /// </summary>
        private long duplicateCompletesCounter = 0;

        #region Master Functions - Queue and Play

        /// <summary>
        /// Body of the master queue thread, which loops while the zone runs. Each pass waits for
        /// queue-next or stop (in clock-sync mode also for the play thread to finish its switch),
        /// then retries an execution set aside on the previous pass before it dequeues a new one.
        /// The chosen execution is queued in the view under TimeCalculationLock. On success the
        /// play thread is released and the queue is broadcast; on refusal the next pass dequeues
        /// again without waiting.
        /// </summary>
        private void Master_QueueNext()
        {
            // Set when the view refused an execution, so the next pass goes straight to dequeuing
            // instead of waiting for another queue-next signal.
            var skipDequeue = false;

            // Time budget in ms before the queued spot must be ready. It starts at 10000 and is
            // later reset to each queued spot's adjusted duration, so the following spot gets
            // about one spot length for validation.
            var attemptRemainingEstimateMs = 10000;

            // One validator lasts for the whole thread, so its FirstQueueAttempt flag carries over
            // between passes: an HTML skip clears it and a confirmed queue sets it again.
            var designLoadHelper = new HtmlExecutionValidator(ServiceManager.EventLogService, View, Logger, _masterStuff, ServiceManager.ConfigurationService);
            // Programmatic ads that come with a playlist spot are buffered here and queued one per
            // pass, lowest Id first, before the playlist is read again.
            List<Elnero.Playback.Client.Shared.Programmatic.Models.Ad> programmaticQueuedAds =
                new List<Elnero.Playback.Client.Shared.Programmatic.Models.Ad>();

            // Fallback spots must be long enough to cover two HTML skips; the seconds value uses
            // integer division, so 30500 ms gives 30 s until a queued loop supplies its own
            // MinSpotLength.
            var fallbackLengthInMs = designLoadHelper.GetFallbackMinimumDurationMsForTwoHtmlSkips;
            var fallbackLengthSeconds = fallbackLengthInMs / 1000;
            // Loaded once before the loop with no previous spot, so a cache failure here leaves it
            // null; later refreshes keep the old spot when loading fails.
            ISpot currentFallbackSpot = GetFallbackOrDefaultSpot(fallbackLengthInMs, null, fallbackLengthSeconds);

            // Holds an execution that was dequeued but set aside because there was no time to
            // validate it; the next pass tries it first, so it stays in the rotation.
            TentativeExecution executionWeRanOutOfTimeToTry = null;

            while (State == ZoneState.Running)
            {
                if (!skipDequeue)
                {
                    Logger.DebugFormat("Zone waiting for queue ready [{0}]", _masterStuff.threadQueue.Name);
                    // Index 0 of syncEventsQueue is the stop event, so Stop wakes this wait and
                    // the while condition then ends the thread.
                    WaitHandle.WaitAny(_masterStuff.syncEventsQueue);
                    if (_enableClockSync)
                    {
                        // In clock-sync mode the queue must not run ahead of the play thread: this
                        // waits until Master_PlayNext sets change-play-completed at the end of its
                        // play step.
                        WaitHandle.WaitAny(_masterStuff.SyncEventsChangePlayComplete);
                    }
                    // Clearing queue-ready keeps HandleNextSpotQueueing from signaling queue-next
                    // again until the play thread sets it on the next play.
                    _masterStuff.syncEventQueueReady.Reset();
                }
                skipDequeue = false;

                if (State == ZoneState.Running)
                {
                    TentativeExecution nextExecution = null;
                    if (executionWeRanOutOfTimeToTry != null)
                    {
                        Logger.Debug($"Trying execution that was dequeued from playlist last time {executionWeRanOutOfTimeToTry?.Execution?.Design.DesignID}");
                        nextExecution = executionWeRanOutOfTimeToTry;
                        executionWeRanOutOfTimeToTry = null;
                    }

                    if (nextExecution?.Execution == null)
                    {
                        Logger.DebugFormat("Zone attempting to dequeue spot from playlist [{0}]", _masterStuff.threadQueue.Name);

                        // GetNextTentativeExecution returns null for every skipped, unavailable or
                        // missing spot, so this loop keeps using up the playlist. The cap of 1000
                        // bounds it when every spot fails, and each attempt may wait up to 5000 ms
                        // on playlist generation.
                        int maxAttempts = 1000;
                        var attemptCount = 0;
                        while (nextExecution?.Execution == null && attemptCount < maxAttempts)
                        {
                            attemptCount++;
                            nextExecution = GetNextTentativeExecution(programmaticQueuedAds);
                            // Stop can happen while dequeuing; returning here avoids queuing into
                            // a zone that is shutting down.
                            if (State != ZoneState.Running) return;
                        }
                    }

                    if (nextExecution?.Execution != null)
                    {
                        // Asks the view how long until the currently queued spot displays, passing
                        // the previous budget; the answer is the time the validator may spend on
                        // this execution.
                        attemptRemainingEstimateMs = View.GetNextQueuedSpotDisplayTimeFromNow(attemptRemainingEstimateMs);
                        Logger.DebugFormat("Zone dequeued spot from playlist [{0}] with {1} ms left before next play", _masterStuff.threadQueue.Name, attemptRemainingEstimateMs);

                        // The frame-sync port must be in CustomParams before the execution is
                        // queued or broadcast, because Master_BroadcastQueue parses it from there.
                        Legacy_SetFrameSync(nextExecution.Execution);

                        // May replace the execution with a copy of the last queued one or with the
                        // fallback; when it does, the original goes into
                        // executionWeRanOutOfTimeToTry for the next pass.
                        nextExecution = ReplaceNextExecutionIfNoTimeToValidate(
                            designLoadHelper,
                            nextExecution,
                            attemptRemainingEstimateMs,
                            currentFallbackSpot,
                            ref executionWeRanOutOfTimeToTry);


                        // A substitute is queued without pending validation; only an execution
                        // that arrived with enough time can go through HTML validation.
                        var notPendingValidation = executionWeRanOutOfTimeToTry == null;
                        bool bundleQueued, htmlOnQueue, hasPendingValidation;
                        // Queuing in the view and removing the spot from the playlist share the
                        // lock that RecalculatePlaylistEstimatedDisplayTimes takes, so estimates
                        // read the view queue and the playlist in step.
                        lock (View.TimeCalculationLock)
                        {
                            bundleQueued = View.Queue(nextExecution.Execution, out htmlOnQueue, true, notPendingValidation);

                            // Validation is pending only when it was allowed and the view reports
                            // that the execution went to its HTML path.
                            hasPendingValidation = notPendingValidation && htmlOnQueue;

                            if (nextExecution.SpotFromPlaylist != null)
                            {
                                // RemoveFirstIfSpecific removes the spot only while it is still at
                                // the head; buffered ads after the first and substitutes carry no
                                // spot and remove nothing.
                                _playlist.RemoveFirstIfSpecific(nextExecution.SpotFromPlaylist);
                            }
                        }

                        if (bundleQueued)
                        {
                            // The loop's minimum spot length becomes the fallback duration for the
                            // next refresh; without a loop the previous value is kept.
                            fallbackLengthSeconds = nextExecution?.Execution?.Loop?.MinSpotLength ?? fallbackLengthSeconds;
                            // ShouldSkipHtml may lower attemptRemainingEstimateMs through the ref
                            // argument. On a skip the pending HTML execution is discarded and a
                            // new pass starts with what is left of the budget, this time with
                            // FirstQueueAttempt cleared.
                            if (hasPendingValidation && designLoadHelper.ShouldSkipHtml(nextExecution.Execution, ref attemptRemainingEstimateMs))
                            {
                                designLoadHelper.FirstQueueAttempt = false;
                                lock (View.TimeCalculationLock)
                                {
                                    View.InvalidateExecution();
                                }
                                continue;
                            }

                            if (hasPendingValidation)
                            {
                                lock (View.TimeCalculationLock)
                                {
                                    // A validated HTML execution moves from the pending slot into
                                    // the view queue.
                                    View.MovePendingValidationToQueue();
                                }
                            }

                            Logger.Debug($"Confirming queue spot {nextExecution.Execution?.Design?.DesignID}");
                            // Estimates are recalculated only after the spot has left the
                            // playlist, so they start after the newly queued spot.
                            RecalculatePlaylistEstimatedDisplayTimes();
                            this.View.ConsumeMediaElement(nextExecution.Execution);
                            var executionForQueueNext = nextExecution.Execution;
                            _masterStuff.lastQueuedSpotLengthMs = executionForQueueNext.AdjustedDurationInMs;
                            _masterStuff.lastQueuedExecution = executionForQueueNext;

                            designLoadHelper.FirstQueueAttempt = true;
                            // The next pass's budget is the length of the spot just queued; for
                            // example, a 15 second spot gives 15000 ms to prepare its successor.
                            attemptRemainingEstimateMs = executionForQueueNext.AdjustedDurationInMs;
                            // Queue-next is reset before play-ready is set, so this thread blocks
                            // until the play thread reopens queue-ready and HandleNextSpotQueueing
                            // signals again. Play-ready also releases InitializeAsMaster, which
                            // waits for the first queued execution before it starts the play
                            // thread.
                            _masterStuff.syncEventQueueNext.Reset();
                            _masterStuff.syncEventPlayReady.Set();

                            // A programmatic execution is broadcast with its whole ad so slaves
                            // can rebuild it; any other execution is broadcast by bundle and
                            // design identifiers.
                            if (executionForQueueNext.ProgrammaticAd != null)
                            {
                                Master_BroadcastProgrammaticQueue(executionForQueueNext, executionForQueueNext.ProgrammaticAd);
                            }
                            else
                            {
                                Master_BroadcastQueue(executionForQueueNext);
                            }

                            LetPlayBeginIfNotPlaying();
                            // Refreshes the fallback after every confirmed queue, sized by the
                            // current minimum spot length, and keeps the old one if loading fails.
                            currentFallbackSpot = GetFallbackOrDefaultSpot(fallbackLengthInMs, currentFallbackSpot, fallbackLengthSeconds);
                        }
                        else
                        {
                            // The view refused the execution: a warning is logged against its
                            // design and booking, and skipDequeue makes the next pass fetch
                            // another execution at once.
                            if (nextExecution?.Execution?.Design != null)
                            {
                                ServiceManager.EventLogService.WriteEntry(PlaybackIssueEventSourceID, LogType.Error, Level.Warning, 4, string.Empty,
                                    nextExecution.Execution.Design.DesignID, View.ZoneID, nextExecution.Execution.BookingID, null);
                            }
                            skipDequeue = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Asks the validator whether the execution can still be checked within
        /// timeRemainingToTryDesignsMs. PlayPreviousSpot replays a reinitialized copy of the last
        /// queued execution and PlayFallback plays the fallback spot; in both cases the original is
        /// handed back through executionWeRanOutOfTimeToTry. Any other decision returns the
        /// execution unchanged. Substitutes carry no playlist spot, so nothing is removed from the
        /// playlist for them.
        /// </summary>
        private TentativeExecution ReplaceNextExecutionIfNoTimeToValidate(HtmlExecutionValidator executionValidator, TentativeExecution nextExecution, int timeRemainingToTryDesignsMs, ISpot defaultSpot, ref TentativeExecution executionWeRanOutOfTimeToTry)
        {
            var fallbackDecision = executionValidator.HasEnoughTimeLeftToQueue(nextExecution.Execution,
                timeRemainingToTryDesignsMs);
            if (fallbackDecision == FallbackDecision.PlayPreviousSpot)
            {
                Logger.Debug($"Ran out of time to queue ({timeRemainingToTryDesignsMs} left), playing previous spot");
                executionWeRanOutOfTimeToTry = nextExecution;
                nextExecution = new TentativeExecution(_masterStuff.lastQueuedExecution.GetReinitializedCopy(), null);
            }
            else if (fallbackDecision == FallbackDecision.PlayFallback)
            {
                if (defaultSpot != null)
                {
                    Logger.Debug($"Ran out of time to queue ({timeRemainingToTryDesignsMs} left), first attempt {executionValidator.FirstQueueAttempt}, playing fallback");
                    executionWeRanOutOfTimeToTry = nextExecution;
                    // The fallback execution is built through the zone's design selector, like any
                    // playlist spot.
                    nextExecution = new TentativeExecution(defaultSpot?.GetExecution(_designSelector), null);
                }
                else
                {
                    // With no fallback spot the original execution is kept and queued, even though
                    // it could not be validated in time.
                    ServiceManager.EventLogService.WriteEntry(EventSourceID, LogType.Error, Level.Error, "No default spot to play on queue timeout, attempting to play html even though we have no time to see if it can play");

                    Logger.Error("No default spot to play, attempting to play html even though it may not want to play");
                }
            }

            return nextExecution;
        }

        /// <summary>
        /// Starts playback after a queue when nothing is playing. Without clock sync it signals the
        /// play thread directly. With clock sync it arms the clock timer with a 1 ms length;
        /// because Playing is false, SetupClockSyncTimer then aims at the regenerator's first play
        /// time. The check and the signal both happen under _playingMutex, so Playing cannot change
        /// between them.
        /// </summary>
        private void LetPlayBeginIfNotPlaying()
        {
            lock (_playingMutex)
            {
                if (!Playing && !_enableClockSync)
                {
                    Logger.DebugFormat("QueueNext - Zone is not playing : setting syncEventPlayNext [{0}]", _masterStuff.threadQueue.Name);
                    _masterStuff.syncEventPlayNext.Set();
                }
                else if (!Playing)
                {
                    Logger.DebugFormat("QueueNext - Zone is not playing : setting clock sync timer [{0}]", _masterStuff.threadQueue.Name);
                    SetupClockSyncTimer(1);
                }
            }
        }

        /// <summary>
        /// Loads a fallback or default spot sized to the view; on any exception it logs and returns
        /// previousDefaultSpots, which is null for the first load.
        /// </summary>
        private ISpot GetFallbackOrDefaultSpot(int fallbackMinLengthInMs, ISpot previousDefaultSpots = null, int durationS = 5)
        {
            try
            {
                return this._playlistService.GetFallbackOrDefault(fallbackMinLengthInMs, durationS, new System.Drawing.Size(
                    View.Width, View.Height));
            }
            catch (Exception e)
            {
                Logger.Error(previousDefaultSpots == null ? "Error pre-loading default spots and fallbacks from cache, on queue thread" : "Error updating default spots and fallbacks from cache, on queue thread, will keep old default spots", e);
                return previousDefaultSpots;
            }
        }

        /// <summary>
        /// Marks a master execution as not running in sync and stores its frame-sync UDP port in
        /// CustomParams. Only video designs under player sync get a port, taken round-robin from
        /// executionUdpSyncPorts: with ports starting at 20000, successive videos get 20000, 20001
        /// up to 20004, then 20000 again. Every other execution gets "0".
        /// </summary>
        private void Legacy_SetFrameSync(IExecution nextExecution)
        {
            nextExecution.RunInSync = false;
            int executionUdpSyncPort = 0;
            if (_enablePlayerSync
                && nextExecution.Design != null
                && nextExecution.Design.MediaType == Library.MediaType.Video)
            {
                executionUdpSyncPort = _masterStuff.executionUdpSyncPorts[_masterStuff.executionUdpSyncPortsIndex++];
                if (_masterStuff.executionUdpSyncPortsIndex >= _masterStuff.executionUdpSyncPorts.Count)
                    _masterStuff.executionUdpSyncPortsIndex = 0;
            }
            nextExecution.CustomParams = executionUdpSyncPort.ToString();
        }

        /// <summary>
        /// Body of the master play thread. Each pass waits for play-next or stop. Under
        /// _designChangeLock, which interrupts and completion handling also take, it reopens the
        /// queue, broadcasts the play and plays the queued execution. In clock-sync mode it also
        /// re-aims the clock timer, saves the playlog that View_OnExecutionProgress skips in that
        /// mode, and signals change-play-completed for the queue thread. A deadlock detection is
        /// logged and the loop goes on; any other exception is logged and ends the thread.
        /// </summary>
        private void Master_PlayNext()
        {
            while (State == ZoneState.Running)
            {
                try
                {
                    Logger.DebugFormat("Zone waiting for play ready [{0}]", _masterStuff.threadPlay.Name);
                    WaitHandle.WaitAny(_masterStuff.syncEventsPlay);
                    lock (_designChangeLock)
                    {
                        if (State == ZoneState.Running)
                        {
                            if (_enableClockSync)
                            {
                                // Cleared before playing, so the queue thread, which waits on it
                                // in clock-sync mode, cannot queue the next spot until this play
                                // step ends.
                                _masterStuff.syncEventChangePlayCompleted.Reset();
                            }
                            _masterStuff.syncEventPlayReady.Reset();
                            _masterStuff.syncEventQueueNext.Reset();
                            // Setting queue-ready lets HandleNextSpotQueueing signal queue-next
                            // once the spot that starts now nears its end.
                            _masterStuff.syncEventQueueReady.Set();
                            Logger.DebugFormat("Zone playing spot [{0}]", _masterStuff.threadPlay.Name);
                            Master_BroadcastPlay();
                            // Records whether the view actually started; LetPlayBeginIfNotPlaying
                            // and SetupClockSyncTimer decide from this value.
                            Playing = View.Play();

                            if (_enablePlayerSync)
                            {
                                try
                                {
                                    // The watch timer expires after twice the playing spot's
                                    // length plus 2 s; if it fires, Master_ExpirePlaytimer demotes
                                    // this master.
                                    ResetMasterWatchTimer();
                                }
                                catch (Exception e)
                                {
                                    Logger.Error("Error in playthread when resetting the master watch timer", e);
                                }
                            }

                            if (_enableClockSync)
                            {
                                // SetupClockSyncTimer returns at once when the length has not
                                // changed, so this only re-aims the timer when the queued spot's
                                // length differs from the last one.
                                SetupClockSyncTimer(_masterStuff.lastQueuedSpotLengthMs);

                                if (_masterStuff.lastQueuedExecution != null && !_masterStuff.lastQueuedExecution.SkipSavingPlaylog)
                                {
                                    var executionForPlaylog = _masterStuff.lastQueuedExecution;
                                    //Do not save for truncated items (any item that has reached 80% of its original value.) For video it is important because the main thread will probably sent a completed message.
                                    if (!executionForPlaylog.WasTruncatedToLessThan80Percent)
                                    {
                                        SavePlaylog(executionForPlaylog.Design.DesignID, executionForPlaylog.Design.BundleID,
                                        executionForPlaylog.BookingID, View.ZoneID, null);
                                    }
                                    else
                                    {
                                        Logger.Debug($"played truncated spot, will not log playlog for it");
                                    }
                                }
                                _masterStuff.syncEventChangePlayCompleted.Set();
                            }
                        }
                        else
                        {
                            Logger.DebugFormat("PlayNext - State is not Running [{0}]", _masterStuff.threadPlay.Name);
                        }
                    }
                }
                catch (DeadLockDetectionException dldException)
                {
                    Logger.Error("Deadlock prevented playing content", dldException);
                    //Do not allow deadlock detections to take down playback; they are only logged and playback continues
                }
                catch (Exception e)
                {
                    Logger.Error("Error changing playing content", e);
                    throw;
                }
            }
        }

        /// <summary>
        /// In clock-sync mode the regenerator computes the estimates. Otherwise the spots are
        /// placed back to back after the view's next display time, or after now when the view has
        /// none. Spots marked MustSkip get DateTime.MaxValue and take no time: starting at 10:00:00
        /// with spots of 15000 ms, skipped and 10000 ms, the estimates are 10:00:00, MaxValue and
        /// 10:00:15. Errors are logged and not thrown.
        /// </summary>
        private void RecalculatePlaylistEstimatedDisplayTimes()
        {
            try
            {
                if (_enableClockSync)
                {
                    lock (View.TimeCalculationLock)
                    {
                        _masterStuff.clockSyncPlaylistRegenerator.RecalculatePlaylistEstimatedDisplayTimes(_playlist, null);
                    }
                }
                else
                {
                    lock (View.TimeCalculationLock)
                    {
                        var nextSpotDateTime = View.GetNextSpotDisplayTime();
                        if (nextSpotDateTime == DateTime.MinValue)
                        {
                            nextSpotDateTime = DateTime.Now;
                        }

                        // Walks a snapshot, because the playlist can change on other threads
                        // during the walk.
                        foreach (var spot in _playlist.ToList())
                        {

                            if (spot.MustSkip)
                            {
                                spot.EstimatedDisplayDateTime = DateTime.MaxValue;
                            }
                            else
                            {
                                spot.EstimatedDisplayDateTime = nextSpotDateTime;
                                nextSpotDateTime = spot.EstimatedDisplayDateTime.AddMilliseconds(spot.AdjustedDurationInMs);
                            }

                            if (_logExpectedPlayTimes)
                            {
                                Logger.DebugFormat("Spot {0} starting at {1}", spot?.Bundle?.FirstOrDefault()?.DesignID, spot?.EstimatedDisplayDateTime.ToString(FormatLastCheckinDateTime));
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                Logger.Error("Error recalculating estimated play times", e);
            }

        }

        #endregion

        #region Queue helpers

        /// <summary>
        /// Called by threadQueue to try getting the next execution in the playlist.
        /// </summary>
        /// <returns></returns>
        TentativeExecution GetNextTentativeExecution(List<Elnero.Playback.Client.Shared.Programmatic.Models.Ad> programmaticQueuedAds)
        {
            // Buffered programmatic ads come before the playlist. With an empty buffer the head
            // spot is peeked, which waits up to 5000 ms and generates a playlist if it is empty. A
            // spot with programmatic ads fills the buffer, and a plain spot whose execution has no
            // design or has SkipSpotIfEmptyVast set is removed. The method returns null whenever
            // nothing playable came out, after removing a spot that gave no execution, so the
            // caller's retry loop moves on to the next spot.
            IExecution nextExecution = null;
            ISpot spot = null;

            try
            {
                if (!programmaticQueuedAds.Any())
                {
                    spot = Master_GetNextSpot(5000);

                    if (spot != null && !spot.MustSkip)
                    {
                        nextExecution = spot.GetExecution(_designSelector);
                        // When the spot carries ads, the first buffered ad below normally replaces
                        // the spot's own execution; the spot is returned with it, so the caller
                        // removes it once the first ad is queued.
                        if (spot.ProgrammaticAds != null && spot.ProgrammaticAds.Any())
                        {
                            programmaticQueuedAds.AddRange(spot.ProgrammaticAds);
                        }
                        else if (ShouldSkipProgrammaticExecution(nextExecution))
                        {
                            _playlist.RemoveFirstIfSpecific(spot);
                            return null;
                        }
                    }
                    else if (spot == null)
                    {
                        return null;
                    }
                }

                if (programmaticQueuedAds.Any())
                {
                    Elnero.Playback.Client.Shared.Programmatic.Models.Ad programmaticAd =
                        programmaticQueuedAds.OrderBy(x => x.Id).First();
                    programmaticQueuedAds.Remove(programmaticAd);

                    if (programmaticAd.SelectedMediaFile != null)
                    {
                        var design = CreateDesignFromProgrammaticMediaFile(programmaticAd.SelectedMediaFile);

                        var impressionUrls = programmaticAd.ImpressionUrls;
                        var trackingEvents = programmaticAd.TrackingEvents;
                        CreateProgrammaticDesignEvents(design, impressionUrls, trackingEvents);
                        // Wraps the ad's design in a one-design spot bound to the current loop.
                        // Its length in seconds uses integer division, so 15500 ms becomes 15.
                        // Playlogs are never saved for these executions.
                        nextExecution = new Spot(design.DurationMs/1000, SpotDurationReductionMs, new[] { design })
                        {
                            Loop = _masterStuff.currentLoop
                        }.GetExecution(design, programmaticAd);
                        if (nextExecution != null)
                        {
                            nextExecution.SkipSavingPlaylog = true;
                        }
                    }
                    else
                    {
                        Logger.DebugFormat("GetNextExecution - currentProgrammaticSpot.SelectedMediaFile is null!!");
                    }
                }

                // An execution whose design file is not available is dropped. The logged issue
                // differs for designs meant to play an external file, which may be expired or not
                // yet downloaded.
                if (nextExecution != null && !nextExecution.Design.IsAvailable)
                {
                    if (!nextExecution.Design.PlayExternalFileAsDesign)
                    {
                        Logger.InfoFormat("Design is not available, skipping spot [{0}]", _masterStuff.threadQueue.Name);
                        ServiceManager.EventLogService.WriteEntry(PlaybackIssueEventSourceID, LogType.Error, Level.Warning, 2,
                            nextExecution.Design.URN, nextExecution.Design.DesignID, View.ZoneID, nextExecution.BookingID, null);
                    }
                    else
                    {
                        Logger.Info(string.Format("Sync - Queue - Design was found in playlist but either expired or not fully downloaded. Displaying alternate content instead. Zone {0}", this.View.ZoneID));
                        ServiceManager.EventLogService.WriteEntry(PlaybackIssueEventSourceID, LogType.Error, Level.Warning, 6, "FTP file expired or not yet downloaded", nextExecution.Design.DesignID, View.ZoneID, nextExecution.BookingID, null);
                    }
                    nextExecution = null;
                }
            }
            catch (Exception catchAll)
            {
                Logger.Error("Error while getting next execution.", catchAll);
            }


            try
            {
                //Only end up here if:
                // No execution for design file because it is not available locally (but is a normal design)


                if (nextExecution == null && spot != null)
                {
                    if (spot.ProgrammaticSpotType != ProgrammaticSpotType.None)
                    {
                        Logger.Info($"Manual skip for programmatic spot (no designs) {spot}");
                    }
                    else
                    {
                        Logger.Warn($"Manual skip for spot (no designs)");
                    }
                    _playlist.RemoveFirstIfSpecific(spot);
                    return null;
                }

                if (nextExecution == null && spot == null)
                {
                    //This event may occur if a programmatic spot is expected to be played, but it couldn't be because it is empty
                    Logger.Debug("Found no spot while trying to get Tentative execution");
                    return null;
                }
            }
            catch (Exception)
            {
                Logger.Error("Error while dequeuing empty programmatic spot from playlist");
            }

            return new TentativeExecution(nextExecution, spot);
        }

        /// <summary>
        /// True when the execution has no design or its design has SkipSpotIfEmptyVast set. It is
        /// called for every spot without programmatic ads, so a plain spot whose execution lacks a
        /// design is also skipped.
        /// </summary>
        private static bool ShouldSkipProgrammaticExecution(IExecution executionCandidate)
        {
            if (executionCandidate?.Design == null || executionCandidate.Design.SkipSpotIfEmptyVast)
            {
                Logger.Warn($"Manual skip for programmatic spot {executionCandidate?.Design?.DesignID ?? Guid.Empty}");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds an in-memory design for a programmatic media file. Width and height fall back to
        /// the view's size when the file gives none, stretch is uniform, and PlayToEnd is set only
        /// for a positive duration.
        /// </summary>
        private Design CreateDesignFromProgrammaticMediaFile(MediaFile mediaFile)
        {
            var design = new Design
            {
                URN = mediaFile.FileUrn,
                EnableExternalAdditionalFiles = false,
                ExternalAdditionalFilesFolderName = string.Empty,
                Width = mediaFile.Width ?? View.Width,
                Height = mediaFile.Height ?? View.Height,
                DurationMs = mediaFile.DurationMs,
                Stretch = Elnero.Playback.Client.Shared.Enumerations.Stretch.Uniform,
                PlayToEnd = mediaFile.DurationMs > 0,
                //getting VPAID code in programmaticUrl will break the logic to detect whether its video or html, setting it to null.
                ProgrammaticUrl = null,
                ProgrammaticModeID = null
            };

            return design;
        }

        /// <summary>
        /// Turns the ad's impression and tracking URLs into HTTP GET design events, which
        /// HandleDesignEvents fires as playback reaches each progress flag. CreativeView and Start
        /// map to Started, FirstQuartile to ReachedMiddle, Midpoint to ReachedMiddleA and
        /// ThirdQuartile to ReachedMiddleB; Complete and all impression URLs map to Finished. Each
        /// event gets a new ID and carries its URL as Params.
        /// </summary>
        private void CreateProgrammaticDesignEvents(IDesign design, IList<string> impressionUrls, IList<Elnero.Playback.Client.Shared.Programmatic.Models.TrackingEvent> trackingEvents)
        {
            // Replaces the "[unit_id]" placeholder with the lower-case zone ID; the reassignment
            // only affects this method's copy of the list.
            impressionUrls = impressionUrls.Select(x => x.Replace("[unit_id]", View.ZoneID.ToString().ToLower())).ToList();

            var trackingEventsCreated = trackingEvents.Where(x => x.Type == Elnero.Playback.Client.Shared.Programmatic.Enumerations.TrackingEventType.CreativeView
                                                                  || x.Type == Elnero.Playback.Client.Shared.Programmatic.Enumerations.TrackingEventType.Start)
                .Select(x => x.Url)
                .ToList();

            var trackingEventsFirstQuartile = trackingEvents.Where(x => x.Type == Elnero.Playback.Client.Shared.Programmatic.Enumerations.TrackingEventType.FirstQuartile)
                .Select(x => x.Url)
                .ToList();

            var trackingEventsSecondQuartile = trackingEvents.Where(x => x.Type == Elnero.Playback.Client.Shared.Programmatic.Enumerations.TrackingEventType.Midpoint)
                .Select(x => x.Url)
                .ToList();

            var trackingEventsThirdQuartile = trackingEvents.Where(x => x.Type == Elnero.Playback.Client.Shared.Programmatic.Enumerations.TrackingEventType.ThirdQuartile)
                .Select(x => x.Url)
                .ToList();

            var trackingEventsComplete = trackingEvents
                .Where(x =>
                    x.Type == Elnero.Playback.Client.Shared.Programmatic.Enumerations.TrackingEventType.Complete)
                .Select(x => x.Url)
                .Concat(impressionUrls)
                .ToList();

            design.DesignEvents.AddRange(trackingEventsCreated.Select(x =>
                new DesignEvent
                {
                    ExecutionProgress = ExecutionProgress.Started,
                    DesignEventID = Guid.NewGuid(),
                    DesignID = design.DesignID,
                    Params = x,
                    ActionCode = "HttpRequestGet"
                }));

            design.DesignEvents.AddRange(trackingEventsFirstQuartile.Select(x =>
                new DesignEvent
                {
                    ExecutionProgress = ExecutionProgress.ReachedMiddle,
                    DesignEventID = Guid.NewGuid(),
                    DesignID = design.DesignID,
                    Params = x,
                    ActionCode = "HttpRequestGet"
                }));

            design.DesignEvents.AddRange(trackingEventsSecondQuartile.Select(x =>
                new DesignEvent
                {
                    ExecutionProgress = ExecutionProgress.ReachedMiddleA,
                    DesignEventID = Guid.NewGuid(),
                    DesignID = design.DesignID,
                    Params = x,
                    ActionCode = "HttpRequestGet"
                }));

            design.DesignEvents.AddRange(trackingEventsThirdQuartile.Select(x =>
                new DesignEvent
                {
                    ExecutionProgress = ExecutionProgress.ReachedMiddleB,
                    DesignEventID = Guid.NewGuid(),
                    DesignID = design.DesignID,
                    Params = x,
                    ActionCode = "HttpRequestGet"
                }));

            design.DesignEvents.AddRange(trackingEventsComplete.Select(x =>
                new DesignEvent
                {
                    ExecutionProgress = ExecutionProgress.Finished,
                    DesignEventID = Guid.NewGuid(),
                    DesignID = design.DesignID,
                    Params = x,
                    ActionCode = "HttpRequestGet"
                }));
        }

        /// <summary>
        /// Restarts the master watch timer after each play. The timeout is twice the current
        /// execution's adjusted length plus 2000 ms, so a 15000 ms spot gives 32000 ms. With no
        /// current execution the timer stays stopped, because an interval of zero is never set.
        /// </summary>
        private void ResetMasterWatchTimer()
        {
            _masterStuff.playExpiredTimer.Stop();
            var playingNowExecution = this.CurrentExecution;

            var timeout = 0;
            if ((playingNowExecution != null))
            {
                timeout = playingNowExecution.AdjustedDurationInMs * 2 + 2000;
            }

            if (timeout != 0)
            {
                _masterStuff.playExpiredTimer.Interval = timeout;
                _masterStuff.playExpiredTimer.Start();
            }
        }

        #endregion

        #region Player Synchronization

        /// <summary>
        /// Joins the fields with the broadcast delimiter; ProcessMessage reads them back by
        /// position after splitting on it.
        /// </summary>
        private static string GenerateBroadcastMessage(params string[] items)
        {
            return string.Join(BroadcastMessageDelimiter, items);
        }

        /// <summary>
        /// Sends a UDP broadcast on the sync port, only when player sync is on. The ASCII datagram
        /// holds a fixed header, then the group name and a new GUID joined by '&amp;', then the
        /// numeric SyncEvent, then the optional payload, all separated by the delimiter. It is sent
        /// spamCount times with the same GUID, so a lost datagram is covered by a copy, and
        /// receivers handle only the first copy per event type. Send errors are logged and not
        /// thrown.
        /// </summary>
        private void BroadcastOverUdp(SyncEvent syncEvent, int spamCount, string message = null)
        {
            if (!_enablePlayerSync)
                return;
            var uniqueMessageId = Guid.NewGuid();
            string[] baseObjects = { "SplashPlayerBroadcast", _synchronizationGroupName + "&" + uniqueMessageId, ((int)syncEvent).ToString() };
            var messageReceived = GenerateBroadcastMessage(baseObjects);

            if (!string.IsNullOrEmpty(message))
            {
                messageReceived += BroadcastMessageDelimiter + message;
            }

            // ASCII encoding matches ReceiveData's decoding on the other players.
            var sentBytes = Encoding.ASCII.GetBytes(messageReceived);
            var endPoint = new IPEndPoint(IPAddress.Broadcast, _udpPort);

            try
            {
                // A new client is opened for each broadcast and disposed after the repeats.
                using (var udpClient = new UdpClient())
                {
                    for (var i = 0; i < spamCount; i++)
                        udpClient.Send(sentBytes, sentBytes.Length, endPoint);
                }
            }
            catch (Exception e)
            {
                Logger.Error("An error occurred while broadcasting message to slave players.", e);
            }
        }

        private void Master_BroadcastPlay()
        {
            if (!_enablePlayerSync)
                return;
            Logger.Debug("Sync - Broadcasting what is playing now");

            BroadcastOverUdp(SyncEvent.Play, MasterStuff.UdpSpamCount);
        }

        /// <summary>
        /// The payload is bundle ID, design ID, bundle order, frame-sync port, design group and
        /// full-screen flag, in the order Slave_ProcessMessage reads them as fields 3 to 8. A
        /// CustomParams value that does not parse sends port 0.
        /// </summary>
        private void Master_BroadcastQueue(IExecution execution)
        {
            if (!_enablePlayerSync)
                return;
            Logger.Debug("Sync - Broadcasting next execution playing " + execution.Design.DesignID);

            int.TryParse(execution.CustomParams, out int executionBasePort);

            string[] parameters =
            {
                execution.Design.BundleID.ToString(),
                execution.Design.DesignID.ToString(),
                execution.Design.BundleOrder.ToString(),
                executionBasePort.ToString(),
                execution.Design.DesignGroup,
                execution.Design.ForceFullScreen.ToString()
            };

            var message = GenerateBroadcastMessage(parameters);


            BroadcastOverUdp(SyncEvent.Queue, MasterStuff.UdpSpamCount, message);
        }

        /// <summary>
        /// Sends the frame-sync port and the ad serialized as JSON; slaves deserialize it and pick
        /// a media file for their own view size in Slave_ProcessMessage.
        /// </summary>
        private void Master_BroadcastProgrammaticQueue(IExecution execution, Elnero.Playback.Client.Shared.Programmatic.Models.Ad programmaticAd)
        {
            if (!_enablePlayerSync)
                return;
            Logger.DebugFormat("Sync - Broadcasting next programmatic execution playing {0} ({1})", execution.Design.URN, execution.Design.ProgrammaticUrl);

            int.TryParse(execution.CustomParams, out int executionBasePort);
            var programmaticAdJson = Newtonsoft.Json.JsonConvert.SerializeObject(programmaticAd);
            string[] parameters =
            {
                executionBasePort.ToString(),
                programmaticAdJson
            };

            var message = GenerateBroadcastMessage(parameters);

            BroadcastOverUdp(SyncEvent.ProgrammaticQueue, MasterStuff.UdpSpamCount, message);
        }

        private void Master_BroadcastInterrupt(InterruptState interruptState)
        {
            if (!_enablePlayerSync)
                return;
            Logger.Debug("Sync - Broadcasting Interrupt with State " + interruptState);

            // The payload is the numeric interrupt state.
            var message = GenerateBroadcastMessage((int)interruptState + "");

            BroadcastOverUdp(SyncEvent.Interrupt, MasterStuff.UdpSpamCount, message);
        }

        private void Master_BroadcastGeneratePlaylist()
        {
            if (!_enablePlayerSync)
                return;
            Logger.Debug("Sync - Broadcasting playlist generation");

            BroadcastOverUdp(SyncEvent.GeneratePlaylist, MasterStuff.UdpSpamCount, null);
        }

        /// <summary>
        /// Timer callback every 2000 ms on a player-sync master. It sends the session ID and the
        /// last check-in time, formatted with the invariant culture to the second, which other
        /// masters compare in Master_ProcessMasterHeartbeat. A missing check-in is sent as
        /// DateTime.MinValue.
        /// </summary>
        private void Master_BroadcastMasterHeartbeat(object sender, ElapsedEventArgs e)
        {
            try
            {
                string[] baseObjects =
                {
                    _masterStuff.SynchronizationSessionID.ToString(),
                    (ServiceManager.NetworkService.LastCheckInUtcTime ?? DateTime.MinValue)
                        .ToString(FormatLastCheckinDateTime, CultureInfo.InvariantCulture)
                };
                var message = GenerateBroadcastMessage(baseObjects);

                BroadcastOverUdp(SyncEvent.MasterHeartbeat, MasterStuff.UdpSpamCount, message);
            }
            catch (NullReferenceException) // The NetworkService is null on first start, so this prevents the error displayed everytime (non blocking issue)
            { }
        }

        /// <summary>
        /// Gets the first item in the playlist synchronously. If none exists, generates one. If this generation fails, returns null.
        /// </summary>
        /// <returns></returns>
        private ISpot Master_GetNextSpot(int timeoutMs)
        {
            Logger.Debug(string.Format("Getting next spot (temp) loop ends at {0}", this._masterStuff.currentLoop?.End ?? DateTime.MinValue));
            // When the current loop has ended and the zone's active loop ends at a different time,
            // a new day part has begun; the old playlist is cleared so that it is regenerated
            // below.
            if (this._masterStuff.currentLoop != null && this._masterStuff.currentLoop.End < DateTime.Now)
            {
                var dayPartLoop = GetCurrentZoneLoop();
                if (dayPartLoop != null && this._masterStuff.currentLoop != null && dayPartLoop.End != this._masterStuff.currentLoop.End)
                {
                    Logger.InfoFormat("Change of Day Part detected. Clearing and regenerating loop. Old day part went from {0} to {1}, new one goes from {2} to {3}", this._masterStuff.currentLoop.Start, this._masterStuff.currentLoop.End, dayPartLoop.Start, dayPartLoop.End);
                    this._playlist.Clear();
                }
            }

            if (!_playlist.Any())
            {
                // An empty playlist is generated on the calling thread, which waits up to
                // timeoutMs; both branches generate in the same way, and the clock-sync branch
                // only logs more.
                if (!_enableClockSync)
                {
                    GeneratePlaylist(new TorroRen.Playlist.EventArgs.GeneratePlaylistEventArgs(), false, timeoutMs);
                }
                else
                {
                    Logger.Debug($"Calling GeneratePlaylist on empty playlist on getNextSpot for {DateTime.Now}");
                    GeneratePlaylist(new TorroRen.Playlist.EventArgs.GeneratePlaylistEventArgs(), false, timeoutMs);
                }
            }

            if (!_playlist.Any()) return null;

            // Peek leaves the spot in the playlist; callers remove it with RemoveFirstIfSpecific
            // once it is queued or skipped.
            return this._playlist.Peek(timeoutMs);
        }

        private ILoop GetCurrentZoneLoop()
        {
            return _playlistService.GetActiveZoneLoop(View.ZoneID, DateTime.Now);
        }

        /// <summary>
        /// Terminates any current play and plays the next item in queue (as defined through Slave_Queue). 
        /// </summary>
        private void Slave_Play(string logPrefix)
        {
            Logger.Debug($"{logPrefix} Terminating actual media element. Zone {this.View.ZoneID}");
            View.TerminatePlay();
            Logger.Debug($"{logPrefix} Playing design. Zone {this.View.ZoneID}");
            // The element queued by Slave_Queue becomes current only after the running one has
            // been terminated.
            View.ConsumeQueuedMediaElement();
            this.Playing = View.Play();
        }

        /// <summary>
        /// Queues an execution for the next spot. Currently only supports one spot ahead only (this should always remain so - it is to compensate for rendering times). 
        /// </summary>
        /// <param name="bundleID"></param>
        /// <param name="designID">Can be empty</param>
        /// <param name="executionUdpSyncPort"></param>
        /// <param name="designGroup"></param>
        /// <param name="forceFullScreen"></param>
        private void Slave_Queue(Guid bundleID, Guid designID, int bundleOrder, int executionUdpSyncPort, string designGroup, bool forceFullScreen)
        {
            // Queue commands are ignored while an interrupt holds the zone.
            lock (_isInterruptedLock)
            {
                if (_isInterrupted)
                {
                    return;
                }
            }

            var execQueueSuccess = false;


            // An empty playlist is regenerated first so the lookup below has spots to match.
            if (_playlist.Count == 0)
            {
                Slave_GeneratePlaylist(); // If no spot is queued, generate a new playlist, since playback is still affected in this scenario. 
            }

            // Spots are matched in three tiers: exact bundle and design ID, then a design
            // triggered by that bundle with the same bundle order, then any design in the same
            // non-empty design group. The design inside the chosen spot is picked in the same
            // order.
            var spot = _playlist.FirstOrDefault(x => x.Bundle.Any(y => y.BundleID == bundleID && y.DesignID == designID)) ??
                       _playlist.FirstOrDefault(x => x.Bundle.Any(y => y.TriggeredByBundleID == bundleID && y.BundleOrder == bundleOrder)) ??
                       _playlist.FirstOrDefault(x => x.Bundle.Any(y => !string.IsNullOrEmpty(y.DesignGroup) && y.DesignGroup == designGroup));

            if (spot != null)
            {
                Logger.Debug($"Sync - Queue - Bundle found in playlist. Zone {View.ZoneID}");
                var activeDesign = spot.Bundle.FirstOrDefault(x => x.BundleID == bundleID && x.DesignID == designID)
                                   ?? spot.Bundle.FirstOrDefault(x => x.TriggeredByBundleID == bundleID && x.BundleOrder == bundleOrder) ??
                                   spot.Bundle.FirstOrDefault(x => !string.IsNullOrEmpty(x.DesignGroup) && x.DesignGroup == designGroup);

                if (activeDesign != null)
                {
                    Logger.Debug($"Sync - Queue - Design found in playlist... next spot will be {activeDesign.DesignID}. Zone {this.View.ZoneID}");

                    // Only available designs are queued. For an unavailable external-file design
                    // the issue is logged with its booking; every unavailable case ends in the
                    // fallback below.
                    if (activeDesign.IsAvailable)
                    {
                        if (forceFullScreen != activeDesign.ForceFullScreen)
                        {
                            // Cloned before the full-screen flag changes, so the design held in
                            // the playlist keeps its own setting.
                            activeDesign = activeDesign.Clone();
                            activeDesign.ForceFullScreen = forceFullScreen;
                        }
                        var executionInfo = spot.GetExecution(activeDesign, null);
                        if (executionInfo != null)
                        {
                            // RunInSync and the master's port tie this execution to the master's
                            // frame sync.
                            executionInfo.RunInSync = true;
                            executionInfo.CustomParams = executionUdpSyncPort.ToString();

                            bool htmlQueued;
                            bool htmlPotentialCandidate = activeDesign.MediaType == Library.MediaType.Html;
                            // A slave keeps only one execution ahead, so any item queued earlier
                            // is dropped first.
                            View.RemoveFromQueue();
                            View.Queue(executionInfo, out htmlQueued, true, htmlPotentialCandidate);
                            // This length feeds RestartPlayExpiredTimer on the next Play command.
                            _slaveStuff.lastQueuedDesignDurationMs = executionInfo.AdjustedDurationInMs;

                            // HTML designs are queued as pending. If validation says to skip,
                            // unsynchronized filler of the same duration takes the slot; otherwise
                            // the pending execution is moved into the queue.
                            var validationPath = htmlQueued && htmlPotentialCandidate;

                            if (validationPath && Slave_HTMLDesignValidation(executionInfo))
                            {
                                Slave_QueueUnsynchronizedBundleSetDuration(forceFullScreen, executionInfo.DurationS);
                            }
                            else if (validationPath)
                            {
                                lock(View.TimeCalculationLock)
                                {
                                    View.MovePendingValidationToQueue();
                                }
                            }

                            execQueueSuccess = true;
                            Logger.Debug(string.Format("Sync - Queue - Queueing done. Zone {0}", this.View.ZoneID));
                        }
                        else
                        {
                            Logger.Info(string.Format("Sync - Queue - Execution not found. Zone {0}", this.View.ZoneID));
                        }
                    }
                    else if (activeDesign.PlayExternalFileAsDesign)
                    {
                        Logger.Info(
                            string.Format("Sync - Queue - Design was found in playlist but either expired or not fully downloaded. Displaying alternate content instead. Zone {0}", this.View.ZoneID));
                        var executionInfo = spot.GetExecution(activeDesign, null);
                        if (executionInfo != null)
                        {
                            ServiceManager.EventLogService.WriteEntry(PlaybackIssueEventSourceID, LogType.Error, Level.Warning, 6,
                                "FTP file expired or not yet downloaded", designID, View.ZoneID, executionInfo.BookingID, null);
                        }
                    }
                    else
                    {
                        Logger.Info(string.Format("Sync - Queue - Design was found in playlist but not fully downloaded. Displaying alternate content instead. Zone {0}", this.View.ZoneID));
                    }
                }
            }
            else
            {
                Logger.Debug(string.Format("Sync - Queue - Design NOT found in playlist. Zone {0}", this.View.ZoneID));
            }

            // Any path that did not queue logs a warning for the requested design and queues
            // unsynchronized or default content, so the slave still has something for the next
            // Play.
            if (!execQueueSuccess)
            {
                ServiceManager.EventLogService.WriteEntry(PlaybackIssueEventSourceID, LogType.Error, Level.Warning, 3,
                    string.Empty, designID, View.ZoneID, spot?.BookingID, null);

                Slave_QueueUnsynchronizedBundle(forceFullScreen);
            }
        }

        /// <summary>
        /// Gives the HTML validator the time left in the heartbeat window, counted from the last
        /// acknowledgement sent to the master: that send time plus the interval, minus now. With a
        /// 10000 ms interval and an acknowledgement 4000 ms ago, 6000 ms remain; an older
        /// acknowledgement gives a negative budget. Returns true when the design should be skipped.
        /// </summary>
        private bool Slave_HTMLDesignValidation(IExecution executionInfo)
        {
            Logger.Debug("Sync - Queue - validating HTML content");

            var designLoadHelper = new HtmlExecutionValidator(ServiceManager.EventLogService, View, Logger, null, ServiceManager.ConfigurationService);

            {
                var timeoutMilliseconds = _slaveStuff.masterHeartbeatExpiredTimer.Interval;
                var timerStarted = _slaveStuff.lastHeartbeatSentBack;
                var now = DateTime.Now;

                var differenceFromStartToEnd = timerStarted.AddMilliseconds(timeoutMilliseconds) - now;

                var millisecondsLeft = (int)differenceFromStartToEnd.TotalMilliseconds;
                return designLoadHelper.ShouldSkipHtml(executionInfo, ref millisecondsLeft);
            }
        }

        private void Slave_ProgrammaticQueue(int executionUdpSyncPort, Elnero.Playback.Client.Shared.Programmatic.Models.Ad programmaticAd)
        {
            // The media file is chosen for this slave's own view size, so it can differ from the
            // master's choice.
            programmaticAd.SelectedMediaFile = programmaticAd.MediaFiles.PickBestFit(View.Width, View.Height);

            if (programmaticAd.SelectedMediaFile != null)
            {
                var design = CreateDesignFromProgrammaticMediaFile(programmaticAd.SelectedMediaFile);

                // A missing file saves the ad through the playlist service and queues
                // unsynchronized content in its place.
                if (!design.IsAvailable)
                {
                    ServiceManager.PlaylistService.SaveProgrammaticAds(new List<Elnero.Playback.Client.Shared.Programmatic.Models.Ad>() { programmaticAd });
                    Logger.DebugFormat("Slave_ProgrammaticQueue - File not found {0}", design.URN);
                    Slave_QueueUnsynchronizedBundle(false);
                    return;
                }

                var impressionUrls = programmaticAd.ImpressionUrls;
                var trackingEvents = programmaticAd.TrackingEvents;
                // The same tracking events as on the master are attached, so this player also
                // requests the ad's URLs as it plays.
                CreateProgrammaticDesignEvents(design, impressionUrls, trackingEvents);

                Logger.Debug($"Sync - Queue - Programmatic Design found... next spot will be {design.URN}. Zone {this.View.ZoneID}");

                var executionInfo = new Spot(design.DurationMs/1000, SpotDurationReductionMs, new[] { design })
                    .GetExecution(design, programmaticAd);

                if (executionInfo != null)
                {

                    // Like the master, the slave saves no playlog for programmatic executions, and
                    // it runs them in sync on the master's port.
                    executionInfo.SkipSavingPlaylog = true;
                    executionInfo.RunInSync = true;
                    executionInfo.CustomParams = executionUdpSyncPort.ToString();

                    View.RemoveFromQueue();
                    View.Queue(executionInfo, out var htmlQueued, true, false);

                    _slaveStuff.lastQueuedDesignDurationMs = executionInfo.AdjustedDurationInMs;
                    Logger.Debug(string.Format("Sync - Queue - Queueing done. Zone {0}", this.View.ZoneID));
                }
            }
            else
            {
                Slave_QueueUnsynchronizedBundle(false);
            }
        }

        /// <summary>
        /// Queues content that is not synchronized: a 15 second spot of the unsynchronized bundle
        /// with the full-screen flag applied, or the 15 second default spot when that bundle has
        /// none. A property on the execution marks which of the two was used, and its length feeds
        /// the play-expiry timer.
        /// </summary>
        private void Slave_QueueUnsynchronizedBundle(bool forceFullScreen)
        {
            var unsynchronizedSpot = _playlistService.GetSpot(15, LibraryService.UnsynchronizedBundleID, View.OriginalSize, forceFullScreen);
            if (unsynchronizedSpot != null)
            {
                var currentExecutionInfo = unsynchronizedSpot.GetExecution(_designSelector);
                if (currentExecutionInfo != null)
                {
                    currentExecutionInfo.RunInSync = false;
                    currentExecutionInfo.Properties.Add("IsUnsynchronizedBundle", true);
                    Logger.Debug(string.Format("Sync - Queue - Queuing unsynchronized design {0}. Zone {1}", currentExecutionInfo.Design.DesignID, this.View.ZoneID));
                    View.RemoveFromQueue();
                    View.Queue(currentExecutionInfo, out bool htmlQueued, true, false);
                    _slaveStuff.lastQueuedDesignDurationMs = currentExecutionInfo.AdjustedDurationInMs;
                }
                else
                    Logger.Debug(string.Format("Sync - Queue - Unsynchronized design execution not found. Zone {0}", this.View.ZoneID));
            }
            else
            {
                var defaultSpot = _playlistService.GetDefaultSpot(15, View.OriginalSize);
                if (defaultSpot != null)
                {
                    var currentExecutionInfo = defaultSpot.GetExecution(_designSelector);
                    if (currentExecutionInfo != null)
                    {
                        currentExecutionInfo.RunInSync = false;
                        currentExecutionInfo.Properties.Add("IsDefaultSpot", true);
                        Logger.Debug(string.Format("Sync - Queue - Queuing default design. Zone {0}", this.View.ZoneID));
                        View.RemoveFromQueue();
                        View.Queue(currentExecutionInfo, out bool htmlQueued, true, false);
                        _slaveStuff.lastQueuedDesignDurationMs = currentExecutionInfo.AdjustedDurationInMs;
                    }
                    else
                        Logger.Debug(string.Format("Sync - Queue - Default design execution not found. Zone {0}", this.View.ZoneID));
                }
            }
        }

        /// <summary>
        /// Same as Slave_QueueUnsynchronizedBundle, but it asks for spots of the given duration; it
        /// stands in for an HTML design of that length that validation skipped.
        /// </summary>
        private void Slave_QueueUnsynchronizedBundleSetDuration(bool forceFullScreen, int duration)
        {
            var unsynchronizedSpot = _playlistService.GetSpot(duration, LibraryService.UnsynchronizedBundleID, View.OriginalSize, forceFullScreen);
            if (unsynchronizedSpot != null)
            {
                var currentExecutionInfo = unsynchronizedSpot.GetExecution(_designSelector);
                if (currentExecutionInfo != null)
                {
                    currentExecutionInfo.RunInSync = false;
                    currentExecutionInfo.Properties.Add("IsUnsynchronizedBundle", true);
                    Logger.Debug(string.Format("Sync - Queue - Queuing unsynchronized design {0}. Zone {1}", currentExecutionInfo.Design.DesignID, this.View.ZoneID));
                    View.RemoveFromQueue();
                    View.Queue(currentExecutionInfo, out bool htmlQueued, true, false);
                    _slaveStuff.lastQueuedDesignDurationMs = currentExecutionInfo.AdjustedDurationInMs;
                }
                else
                    Logger.Debug(string.Format("Sync - Queue - Unsynchronized design execution not found. Zone {0}", this.View.ZoneID));
            }
            else
            {
                var defaultSpot = _playlistService.GetDefaultSpot(duration, View.OriginalSize);
                if (defaultSpot != null)
                {
                    var currentExecutionInfo = defaultSpot.GetExecution(_designSelector);
                    if (currentExecutionInfo != null)
                    {
                        currentExecutionInfo.RunInSync = false;
                        currentExecutionInfo.Properties.Add("IsDefaultSpot", true);
                        Logger.Debug(string.Format("Sync - Queue - Queuing default design. Zone {0}", this.View.ZoneID));
                        View.RemoveFromQueue();
                        View.Queue(currentExecutionInfo, out bool htmlQueued, true, false);
                        _slaveStuff.lastQueuedDesignDurationMs = currentExecutionInfo.AdjustedDurationInMs;
                    }
                    else
                        Logger.Debug(string.Format("Sync - Queue - Default design execution not found. Zone {0}", this.View.ZoneID));
                }
            }
        }

        /// <summary>
        /// Slave-side generation is serialized on the slave's own mutex; the slave flag makes
        /// generation clear the playlist first and append a default spot.
        /// </summary>
        private void Slave_GeneratePlaylist()
        {
            var generatePlaylistMutex = _slaveStuff.generatePlaylistMutex;
            lock (generatePlaylistMutex)
            {
                GeneratePlaylist(new TorroRen.Playlist.EventArgs.GeneratePlaylistEventArgs(), true);
            }
        }

        #endregion

        #region Slave Master disconnection

        /// <summary>
        /// Timer callback when no message from the group arrived within the heartbeat window;
        /// Slave_ProcessMasterHeartbeat also calls it with null arguments. It does nothing while
        /// interrupted. Otherwise it tries SwitchToMaster, which keeps the zone a slave if it may
        /// not be master.
        /// </summary>
        private void Slave_MasterHeartbeatExpired(object stateInfo, ElapsedEventArgs e)
        {
            try
            {
                lock (_isInterruptedLock)
                {
                    if (_isInterrupted)
                    {
                        return;
                    }
                }
                try
                {
                    var slaveStuff = _slaveStuff;
                    var zoneID = View?.ZoneID;
                    // The local copy and the catch keep this log line from stopping the switch
                    // when slave state or the view is already gone.
                    if (slaveStuff != null)
                        Logger.Debug(string.Format("Sync - Did not hear the master's heartbeat since {0} ms. This slave will become a master. Zone {1}",
                            slaveStuff.heartbeatMaxLatency, zoneID));

                }
                catch (NullReferenceException)
                { }

                SwitchToMaster();
            }
            catch (Exception ex)
            {
                Logger.Error("Uncaught exception in heartbeat expired thread", ex);
                throw;
            }
        }

        /// <summary>
        /// Timer callback when no Play command arrived within the time set by
        /// RestartPlayExpiredTimer or InitializeAsSlave; it promotes this zone unless an interrupt
        /// holds it.
        /// </summary>
        private void Slave_MasterPlayWaitExpired(object stateInfo, ElapsedEventArgs e)
        {
            try
            {
                lock (_isInterruptedLock)
                {
                    if (_isInterrupted)
                    {
                        return;
                    }
                }
                Logger.Debug(string.Format("Sync - Did not receive a play command since too long. This slave will become a master."));
                SwitchToMaster();
            }
            catch (Exception ex)
            {
                Logger.Error("Uncaught exception in play expired thread", ex);
                throw;
            }
        }
        #endregion
    }
}
