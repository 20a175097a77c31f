/*
 * Decides whether an upcoming execution that needs validation before play is queued, dropped, or
 * replaced by replaying the previously queued spot. It also decides whether the zone's media
 * element reports that execution as not ready, so it should be skipped. One configuration value
 * sets the thresholds: it is raised to at least 2200 ms, and a value of zero or less switches on a
 * force-queue mode. HasEnoughTimeLeftToQueue weighs the caller's remaining time against
 * MasterStuff.lastQueuedExecution. ShouldSkipHtml polls readiness up to twice and charges the
 * waiting to the caller's counter by ref.
 */
using System;
using Elnero.Playback.Client.Shared.EventLog.Enumerations;
using Elnero.Playback.Client.Shared.EventLog.Interface;
using Elnero.Playback.Client.Shared.Logging;
using TorroRen.Client.CEF;
using TorroRen.Client.Sync;
using TorroRen.Configuration;
using TorroRen.GUI.Controls;
using TorroRen.GUI.Views;
using TorroRen.Playlist.Interfaces;

namespace TorroRen.Client.PlaybackUtilities
{
    public class HtmlExecutionValidator
    {
        private readonly IZone _zone;
        private readonly IPlayerEventLogService _eventLogService;
        private readonly ILogger _logger;
        private readonly MasterStuff _masterStuff;
        //Using HTML 5 can't depend on document.ready so add in arbitrary buffer...
        public int TimeRemainingForFallbackMs { get; }
        /// <summary>
        /// Upper edge of the window in which the previous HTML spot may be replayed; it is at least
        /// 4200 ms. It is also the minimum AdjustedDurationInMs a previous spot needs to count as
        /// replayable.
        /// </summary>
        private int TimeRemainingBeforeRequeuingPreviousHtml => TimeRemainingForFallbackMs + 2000;

        /// <summary>
        /// Taken from the raw configured value before the clamp below, so a setting of zero or less
        /// still turns it on even though the threshold becomes 2200.
        /// </summary>
        private readonly bool _forceQueueHtml;
        
        /// <summary>
        /// Skips the one-second sleeps in ShouldSkipHtml, but the 1000 ms deductions from the
        /// caller's counter still happen.
        /// </summary>
        public bool TestMode { get; set; }

        private static readonly Guid PlaybackIssueEventSourceID = new Guid("ae64a378-fbae-448e-8b6f-051e619437ad");

        public HtmlExecutionValidator(IPlayerEventLogService eventLogService, IZone zone,
            ILogger logger, MasterStuff masterStuff, IConfigurationService configurationService)
        {
            _eventLogService = eventLogService;
            _zone = zone;
            _logger = logger;
            _masterStuff = masterStuff;
            TimeRemainingForFallbackMs = configurationService.GetIntValue("TorroRen.GUI.Controls", "ZonePresenter.PlayFallbackIfNothingQueuedAfterMs", 2200);
            _forceQueueHtml = TimeRemainingForFallbackMs <= 0;
            // Example: a configured 1000 becomes 2200, while 3000 stays 3000.
            TimeRemainingForFallbackMs = TimeRemainingForFallbackMs < 2200 ? 2200 : TimeRemainingForFallbackMs;
        }

        //We evaluate after subtracting 2000 but want two skips to be totally queueable instead,
        // and we don't want this to be not dependent on the TimeRemainingBeforeRequeuingPreviousHtml fn
        public int GetFallbackMinimumDurationMsForTwoHtmlSkips
        {
            // Adds 3000 ms and rounds to the nearest whole second, with an exact half rounding
            // down: 2200 gives 5200 and then 5000, 2600 gives 5600 and then 6000, and 2500 gives
            // 5000.
            get
            {
                var min = TimeRemainingForFallbackMs + 3000;
                var remainder = min % 1000;
                return remainder <= 500 ? min - remainder : min + (1000 - remainder);
            }
        }
        /// <summary>
        /// Not changed in this class; while it stays true, the middle-window replay branch of
        /// HasEnoughTimeLeftToQueue cannot fire.
        /// </summary>
        public bool FirstQueueAttempt { get; set; } = true;
        
        /// <summary>
        /// With the default 2200 ms threshold: under 2200 ms left, the next spot is given up; from
        /// 2200 to under 4200 ms, the previous HTML spot may be replayed; from 4200 ms, the spot
        /// queues normally.
        /// </summary>
        public FallbackDecision HasEnoughTimeLeftToQueue(IExecution nextExecution, int timeRemainingToTryDesignsMs)
        {
            try
            {
                if (_forceQueueHtml || !nextExecution.RequiresValidationBeforePlay())
                {
                    return FallbackDecision.DoNotFallback;
                }

                if (timeRemainingToTryDesignsMs < TimeRemainingForFallbackMs)
                {
                    // Replays the previous spot only if it is replayable and needs no validation
                    // itself; otherwise the next spot is dropped without any fallback.
                    return CurrentSpotCanBeReplayedAndIsNotHtml()
                        ? FallbackDecision.PlayPrevious
                        : FallbackDecision.DisregardNextAndDoNotFallback;
                }
                else if (timeRemainingToTryDesignsMs < TimeRemainingBeforeRequeuingPreviousHtml)
                {
                    //Controls feature to not play past spot if it was HTML too and it's before TimeRemainingBeforeRequeue
                    if ((!FirstQueueAttempt)
                        && _masterStuff?.lastQueuedExecution?.RequiresValidationBeforePlay() == true
                        && CurrentSpotMightBeReplayable())
                    {
                        // Needs a later attempt, not the first, and a previous spot that also
                        // required validation and is replayable; otherwise control falls through
                        // to DoNotFallback, e.g. at 3000 ms with defaults.
                        return FallbackDecision.PlayPrevious;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure here, such as a null execution or null shared state, still ends with
                // the spot being queued.
                _logger.Debug($"Zone {_zone.ZoneID}: Error determining if we have enough time left to try to queue spot, will attempt queue", ex);
            }
            return FallbackDecision.DoNotFallback;
        }

        private bool CurrentSpotCanBeReplayedAndIsNotHtml()
        {
            return CurrentSpotMightBeReplayable() && 
                   !(_masterStuff.lastQueuedExecution.RequiresValidationBeforePlay());
        }

        private bool CurrentSpotMightBeReplayable()
        {
            // Replayable means it exists, has no ProgrammaticAd, is not a fallback design and
            // lasts at least TimeRemainingBeforeRequeuingPreviousHtml, so with defaults a 4000 ms
            // spot is not replayable.
            return _masterStuff.lastQueuedExecution != null
                && CurrentSpotIsNotProgrammatic()
                && CurrentSpotIsNotFallBack()
                   && !(_masterStuff.lastQueuedExecution.AdjustedDurationInMs < TimeRemainingBeforeRequeuingPreviousHtml);
        }

        private bool CurrentSpotIsNotFallBack()
        {
            return _masterStuff.lastQueuedExecution != null &&
                   !_masterStuff.lastQueuedExecution.Design.IsFallback;
        }

        private bool CurrentSpotIsNotProgrammatic()
        {
            return _masterStuff.lastQueuedExecution?.ProgrammaticAd == null;
        }
        /// <summary>
        /// Returns true to skip the spot. Each of up to two polls is preceded by a one-second wait
        /// and a 1000 ms deduction from the ref counter.
        /// </summary>
        public bool ShouldSkipHtml(IExecution nextExecution, ref int timeRemainingToTryDesignsMs)
        {
            // Fallback designs are never skipped, and force-queue mode stops polling once under
            // 5000 ms remain.
            if (((_forceQueueHtml && timeRemainingToTryDesignsMs < 5000) || nextExecution.Design.IsFallback))
            {
                return false;
            }

            try
            {
                var designId = GetNextExecutionDesignId(nextExecution);
                
                if(!TestMode) System.Threading.Thread.Sleep(1000);

                timeRemainingToTryDesignsMs = timeRemainingToTryDesignsMs - 1000;
                var readyState = _zone.MediaElementReadyState;
                //really don't believe this occurs... all designs load even if driver is exhausted.... which they should
                _logger.Info("Was the execution ready? " + readyState.State.ToString());
                // Skip ends the method at once; the event log entry is written only when that
                // service has skipped-HTML logging enabled.
                if (readyState.State == ReadyState.Skip)
                {
                    _logger.Info("Skipping spot. Reason: " + readyState.Reason);
                    if (_eventLogService.GetEnableLoggingSkippedHtmlSpots())
                    {
                        _eventLogService.WriteEntry(PlaybackIssueEventSourceID,
                            LogType.FileLog,
                            Level.Warning,
                            1,
                            readyState.Reason,
                            designId,
                            _zone.ZoneID,
                            nextExecution.BookingID,
                            null);
                    }

                    return true;
                }
                else if (readyState.State == ReadyState.Wait)
                {
                    // Wait earns exactly one more poll; a second Wait counts as Skip, and any
                    // other state lets the spot play.
                    _logger.Info("Waiting a little longer for spot to become ready");

                    //This will make sure that 2 html spots at least attempt to queue rather than just going into fallback
                    if(!TestMode) System.Threading.Thread.Sleep(1000);

                    timeRemainingToTryDesignsMs = timeRemainingToTryDesignsMs - 1000;

                    readyState = _zone.MediaElementReadyState;
                    _logger.Info("2nd time: Was the execution ready? " + readyState.State.ToString());
                    if (readyState.State == ReadyState.Skip || readyState.State == ReadyState.Wait)
                    {
                        _logger.Info("Skipping spot. Reason: " + readyState.Reason);
                        if (_eventLogService.GetEnableLoggingSkippedHtmlSpots())
                        {
                            _eventLogService.WriteEntry(PlaybackIssueEventSourceID,
                                LogType.FileLog,
                                Level.Warning,
                                1,
                                readyState.Reason,
                                designId,
                                _zone.ZoneID,
                                nextExecution.BookingID,
                                null);
                        }

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors fall through to false so the spot plays, and time already deducted from
                // the counter stays deducted.
                _logger.Debug($"Zone {_zone.ZoneID}: Error getting ready state for the " +
                              $"spot, defaulting to play", ex);
            }

            return false;
        }

        private static Guid GetNextExecutionDesignId(IExecution nextExecution)
        {
            var designId = Guid.Empty;
            if (nextExecution.Design != null)
            {
                designId = nextExecution.Design.DesignID;
            }
            return designId;
        }
    }
}
