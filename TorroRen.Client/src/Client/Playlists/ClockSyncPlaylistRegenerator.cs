/*
 * Builds a playlist in which loop starts and spot start times fall on multiples of a spot length
 * counted from ClockSync.BaseStartPoint, so a given wall-clock time maps to a fixed place in the
 * loop. GenerateLoop checks whether the last timed spot falls below now plus _minSecondsToAdd,
 * then runs GenerateLoopInternal up to twice. Each run asks IPlaylistService for a loop and snaps
 * its start to a spot boundary. It then removes or truncates spots already past in the current
 * loop, assigns estimated display times and appends the spots. MasterStuff carries currentLoop and
 * loopIterationNumber between runs, and LoopIteration does the loop arithmetic.
 */
using System;
using System.Linq;
using Elnero.Playback.Client.Shared.Collections;
using Elnero.Playback.Client.Shared.Logging;
using Elnero.Playback.Shared.Clock;
using JetBrains.Annotations;
using TorroRen.Client.Exceptions;
using TorroRen.Client.Sync;
using TorroRen.GUI.Views;
using TorroRen.Playlist;
using TorroRen.Playlist.EventArgs;
using TorroRen.Playlist.Interfaces;
using TorroRen.Playlist.Models;

namespace TorroRen.Client.Playlists
{
    public class ClockSyncPlaylistRegenerator
    {
        private readonly ILogger _logger;
        private readonly IPlaylistService _playlistService;
        private readonly IZone _view;
        private readonly IClock _clock;
        private readonly int _minSecondsToAdd;
        private readonly MasterStuff _masterStuff;
        private readonly bool _logExpectedPlayTimes;
        /// <summary>
        /// Always true; it is passed as both clock-sync flags of every GenerateLoop request.
        /// </summary>
        private readonly bool _enableClockSync = true;

        /// <summary>
        /// Set only when the first loop is generated, while no loopIterationNumber exists yet;
        /// until then MinValue, which GetFirstQueuedSpotDisplayDate treats as unset.
        /// </summary>
        public DateTime FirstPlayTime { get; private set; } = DateTime.MinValue;

        /// <summary>
        /// Seconds after now before which a first spot may not start.
        /// </summary>
        private const int FIRST_SPOT_DELAY = 5;

        public ClockSyncPlaylistRegenerator(ILogger logger,
            IPlaylistService playlistService,
            IZone zone,
            IClock clock,
            int minSecondsToAdd,
            MasterStuff masterStuff,
            bool logExpectedPlayTimes)
        {
            _minSecondsToAdd = minSecondsToAdd;
            _masterStuff = masterStuff;
            _logExpectedPlayTimes = logExpectedPlayTimes;
            _logger = logger;
            _playlistService = playlistService;
            _view = zone;
            _clock = clock ?? SystemClock.Instance;
        }

        /// <summary>
        /// Generates at most twice per call: first from the later of the run-out time and the
        /// requested time, then again if the playlist still runs out before the threshold.
        /// </summary>
        public void GenerateLoop(GeneratePlaylistEventArgs eventArgs, ThreadSafeList<ISpot> playlist)
        {
            if (playlist == null)
            {
                throw new NullReferenceException("Playlist object was passed in null before loop generation");
            }

            // MinValue means the playlist still lasts past the threshold, so nothing is generated.
            var runOutTime = GetRunOutTimeIfValidRegen(playlist, _masterStuff.currentLoop);


            if (runOutTime == DateTime.MinValue)
            {
                return; //Not a valid regen
            }


            // Example: if spots run out at T+30 and T+20 is requested, generation starts at T+30.
            var timeToGenerateFor = runOutTime > eventArgs.AsOfDateTime ? runOutTime : eventArgs.AsOfDateTime;
            if (runOutTime != eventArgs.AsOfDateTime)
            {
                _logger.Debug(
                    $"Received request to generate playlist for {eventArgs.AsOfDateTime} but spots run out only at {runOutTime}, will generate for {timeToGenerateFor}");
            }
            GenerateLoopInternal(timeToGenerateFor, playlist);

            runOutTime = GetRunOutTimeIfValidRegen(playlist, _masterStuff.currentLoop);


            if (runOutTime == DateTime.MinValue)
            {
                return; //Not a valid regen
            }

            var timestampToGenFor = runOutTime > eventArgs.AsOfDateTime ? runOutTime : eventArgs.AsOfDateTime;

            // If the second pass would start where the first did, it starts one estimated spot
            // length after run-out instead (10 s when the loop gives no MinSpotLength), so the
            // same time is not requested twice.
            if(timestampToGenFor == timeToGenerateFor)
            {
                timestampToGenFor = runOutTime.AddSeconds(LoopIteration.GetEstimatedSpotLength(_masterStuff.currentLoop));
            }
            _logger.Debug($"Regenerating playlist again for {timestampToGenFor} as there is too little content left in the playlist after first regen");
            GenerateLoopInternal(timestampToGenFor, playlist);
        }

        private DateTime GetRunOutTimeIfValidRegen(
            ThreadSafeList<ISpot> playlist, 
            ILoop loop)
        {
            var thresholdTimePlusBuffer = _clock.Now.AddSeconds(_minSecondsToAdd);
            // DateTime.MaxValue marks spots with no known time, such as the MustSkip spots set by
            // RecalculatePlaylistEstimatedDisplayTimes.
            var lastSpotWithKnownTime = playlist.LastOrDefault(spot =>
                spot.EstimatedDisplayDateTime != DateTime.MaxValue);
            if (lastSpotWithKnownTime != null)
            {
                var runOutTime = lastSpotWithKnownTime.EstimatedDisplayDateTime;
                if (GeneratePlaylistConditions.IsBelowThreshold(runOutTime, 
                        thresholdTimePlusBuffer))
                {
                    // Run-out is the end of that spot: its start plus DurationS seconds.
                    return lastSpotWithKnownTime.EstimatedDisplayDateTime.AddSeconds(lastSpotWithKnownTime.DurationS);
                }
            }
            else
            {
                // With no timed spot at all there is no threshold check; generation proceeds from
                // the zone's next display time, snapped to a boundary.
                return GetFirstPlaylistDisplayTime(loop);
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Steps in order: snap the start, fetch a loop, re-snap with that loop's spot length,
        /// refetch for the next loop or the first loop if needed, advance loopIterationNumber, drop
        /// past spots, assign times, publish currentLoop and append.
        /// </summary>
        private void GenerateLoopInternal(DateTime asOfDateTime,
            ThreadSafeList<ISpot> playlist)
        {
            DateTime updatedTime = AdjustToFirstValidCycleStart(asOfDateTime);
            _logger.Debug($"Clock sync regen (for requested {asOfDateTime} adjusted to {updatedTime}), {_view.ZoneID}, {_view.OriginalSize}, {false}, {_enableClockSync}, {_masterStuff?.loopIterationNumber}, {(_enableClockSync)}");
            var gen = _playlistService.GenerateLoop(updatedTime,
                _view.ZoneID,
                _view.OriginalSize,
                false,
                _enableClockSync,
                _masterStuff?.loopIterationNumber,
                _enableClockSync);

            updatedTime = UpdateTimeToGenerateFor(asOfDateTime, gen);

            var loopIteration = new LoopIteration(updatedTime, gen);
            var minSpotLength = LoopIteration.GetEstimatedSpotLength(gen);

            // Less than one minimum spot length is left in this loop (e.g. 55 s into a 60 s loop
            // with 10 s spots), so the next loop is fetched instead.
            if (ShouldSkipSpot(loopIteration.SecondsIntoCurrentLoop, loopIteration.LoopLengthSeconds, minSpotLength))
            {
                updatedTime = UpdateTimeToGenerateFor(GetNextLoopStartTime(loopIteration), gen);

                loopIteration = new LoopIteration(updatedTime, gen);
                _logger.Debug($"Clock sync regen for next loop (was on last spot) {updatedTime}, {_view.ZoneID}, {_view.OriginalSize}, {false}, {_enableClockSync}, {loopIteration.CurrentLoopNumber}, {(_enableClockSync)}");
                gen = _playlistService.GenerateLoop(updatedTime,
                    _view.ZoneID,
                    _view.OriginalSize,
                    false,
                    _enableClockSync,
                    loopIteration.CurrentLoopNumber,
                    _enableClockSync);

                updatedTime = UpdateTimeToGenerateFor(updatedTime, gen);
                loopIteration = new LoopIteration(updatedTime, gen);

            }
            else if (!_masterStuff.loopIterationNumber.HasValue)
            {
                _logger.Debug($"Clock sync regen for first loop with info {updatedTime}, {_view.ZoneID}, {_view.OriginalSize}, {false}, {_enableClockSync}, {loopIteration.CurrentLoopNumber}, {(_enableClockSync)}, seconds into {loopIteration.SecondsIntoCurrentLoop}");

                // First generation ever: the loop is fetched again with the loop number computed
                // from the time.
                gen = _playlistService.GenerateLoop(updatedTime,
                    _view.ZoneID,
                    _view.OriginalSize,
                    false,
                    _enableClockSync,
                    loopIteration.CurrentLoopNumber,
                    _enableClockSync);

                // First play is the first spot boundary after the later of updatedTime minus one
                // second and now plus five seconds; e.g. with 10 s spots, updatedTime base+120 and
                // now base+121, the later is base+126, which gives base+130.
                updatedTime = GetNextEndOfSpot(GetFirstSpotDelayedTime(updatedTime.AddSeconds(-1), FIRST_SPOT_DELAY), gen ?? _masterStuff.currentLoop);
                loopIteration = new LoopIteration(updatedTime, gen);

                FirstPlayTime = updatedTime;
            }
            //VERY IMPORTANT LINE TO KEEP DIRECTLY HERE.
            _masterStuff.loopIterationNumber = loopIteration.NextLoopNumber;


            //Do this after actually getting the new ID in case exception is thrown
            SkipSpotsUntilDesiredTime(loopIteration, gen, updatedTime);
            // Each next start is the previous start plus its AdjustedDurationInMs, snapped down to
            // a spot boundary in this loop; e.g. with 10 s spots, a 15000 ms spot at loop start
            // +120 s puts the next one at +130 s.
            var startingTime = updatedTime;
            for (var i = 0; i < gen.Spots.Count; i++)
            {
                var spot = gen.Spots[i] as Spot;
                spot.EstimatedDisplayDateTime = startingTime;
                startingTime = loopIteration.GetSpotStartTimeFromTime(startingTime.AddMilliseconds(spot.AdjustedDurationInMs));
                _logger.Debug($"LoopGenSpot {spot.Bundle?.FirstOrDefault()?.DesignID} starting at {spot.EstimatedDisplayDateTime.ToString("yyyy-MM-dd HH:mm:ss")}");

            }


            var last = gen.Spots.LastOrDefault();

            // Published even when the loop is empty: later calls snap times with it, while an
            // empty loop adds nothing to the playlist.
            _masterStuff.currentLoop = gen;

            if (last != null)
            {
                playlist.AddRange(gen.Spots);
            }
        }

        /// <summary>
        /// With no current loop: the later of the requested time and now plus five seconds.
        /// Otherwise: the first boundary of the current loop's spot length at or after the
        /// requested time, never earlier than now.
        /// </summary>
        private DateTime AdjustToFirstValidCycleStart(DateTime asOfDateTime)
        {

            return _masterStuff.currentLoop == null
                    ? GetFirstSpotDelayedTime(asOfDateTime)
                    : GetNextEndOfSpot(asOfDateTime.AddSeconds(-1), _masterStuff.currentLoop);
        }

        /// <summary>
        /// Same snapping as AdjustToFirstValidCycleStart, but it uses the given loop's spot length,
        /// falling back to the current loop's.
        /// </summary>
        private DateTime UpdateTimeToGenerateFor(DateTime asOfDateTime, ILoop loop)
        {
            var timeToEvaluate = _masterStuff.currentLoop != null 
                ? asOfDateTime.AddSeconds(-1) 
                : GetFirstSpotDelayedTime(asOfDateTime.AddSeconds(-1));
            return GetNextEndOfSpot(timeToEvaluate, loop ?? _masterStuff.currentLoop);
        }


        /// <summary>
        /// Start of the loop after the one the iteration sits in, e.g. a loop start of base+240
        /// with a 60 s loop gives base+300.
        /// </summary>
        private static DateTime GetNextLoopStartTime(LoopIteration loopIteration)
        {
            return ClockSync.BaseStartPoint.AddSeconds(
                loopIteration.SecondsBetweenRefAndLoopStart + loopIteration.LoopLengthSeconds);
        }

        /// <summary>
        /// Removes whole spots that end less than one minimum spot length after the current
        /// position, then shortens the first kept spot if it started in the past.
        /// </summary>
        private void SkipSpotsUntilDesiredTime(LoopIteration loopIteration, ILoop loop, DateTime updatedTime)
        {
            var secsCaughtUp = 0;
            var spotsCaughtUp = 0;
            var minSpotValue = LoopIteration.GetEstimatedSpotLength(loop);
            var secondsToTruncate = 0;

            while (secsCaughtUp < loopIteration.SecondsIntoCurrentLoop &&
                   spotsCaughtUp < loop.Spots.Count)
            {
                secsCaughtUp += loop.Spots[spotsCaughtUp].DurationS;

                if (ShouldSkipSpot(loopIteration.SecondsIntoCurrentLoop, secsCaughtUp, minSpotValue))
                {
                    spotsCaughtUp++;
                }
                else
                {
                    // Seconds already elapsed in the kept spot. Example: spots of 10 s and 40 s,
                    // 25 s in, 10 s minimum: the 10 s spot is dropped, and the 40 s spot ends 25 s
                    // later, so it is kept with 15 s elapsed and the loop exits. A kept spot that
                    // starts after the position gives a negative value, and no truncation happens.
                    secondsToTruncate = loopIteration.SecondsIntoCurrentLoop - secsCaughtUp +
                                        loop.Spots[spotsCaughtUp].DurationS;
                }
            }

            _logger.Info(
                $"Clock sync loop generated. Starts at {updatedTime}. " +
                $"This is loop #{loopIteration.CurrentLoopNumber} (length of {loopIteration.LoopLengthSeconds} seconds) and we are " +
                $"{loopIteration.SecondsIntoCurrentLoop} seconds into it. {spotsCaughtUp} spots will be skipped to catch up {secsCaughtUp} seconds.");

            for (var i = 0; i < spotsCaughtUp; i++)
            {
                loop.Spots.RemoveAt(0);
            }

            if (secondsToTruncate > 0)
            {
                //If we are truncating more than the length of one spot, it may be possible to 
                // still play next spot rather than first spot after truncate, so do that
                var firstSpotMs = loop.Spots.First().DurationS;
                // Remaining seconds, rounded down to a whole number of minimum spot lengths; in
                // the example, (40 - 15) / 10 * 10 gives 20.
                var truncateTo = (firstSpotMs - secondsToTruncate)
                    / minSpotValue
                    * minSpotValue;
                _logger.Info($"Truncating spot from {loop.Spots.First().DurationS} to {truncateTo} to reduce gap of {secondsToTruncate}");
                (loop.Spots.First() as Spot)?.Truncate(truncateTo);
            }
        }

        /// <summary>
        /// True when the second position is less than one minimum spot length past the first, e.g.
        /// 60 - 55 = 5 &lt; 10; it is also called with the loop length as the second argument.
        /// </summary>
        private static bool ShouldSkipSpot(int secondsIntoCurrentLoop, int secondsCaughtUp, int minSpotValue)
        {
            return secondsCaughtUp - secondsIntoCurrentLoop < minSpotValue;
        }

        private DateTime DateOrNowIfLater(DateTime asOfDateTime)
        {
            return asOfDateTime > _clock.Now
                ? asOfDateTime
                : _clock.Now;
        }

        private DateTime GetFirstSpotDelayedTime(DateTime asOfDateTime, int delayNow = FIRST_SPOT_DELAY)
        {
            return asOfDateTime > _clock.Now.AddSeconds(delayNow) 
                    ? asOfDateTime
                    : _clock.Now.AddSeconds(delayNow); //std buffer// time till next spot from now
        }

        /// <summary>
        /// Returns a multiple of the loop's spot length, counted from BaseStartPoint, after the
        /// later of timeInSpot and now. Callers pass a time one second early so that an exact
        /// boundary maps to itself: with 10 s spots, base+119 gives base+120, while base+121 gives
        /// base+130. With the default spotLengthMs of 1, exactly one spot length is added.
        /// </summary>
        public DateTime GetNextEndOfSpot(DateTime timeInSpot, ILoop loop, int spotLengthMs = 1)
        {
            var noLater = DateOrNowIfLater(timeInSpot);

            var spotLengthS = LoopIteration.GetEstimatedSpotLength(loop);
            var spotLengthMS = spotLengthS * 1000;
            var completedSpots = (int) Math.Round(Math.Max((double) spotLengthMs / spotLengthMS, 1));
            var spotMs = completedSpots * spotLengthS;
            // The cast truncates total seconds to an int before the integer division, so this
            // counts whole spot lengths elapsed, rounded down.
            var secondsPassed = (int) (noLater - ClockSync.BaseStartPoint).TotalSeconds / spotLengthS;
            var rounded = ClockSync.BaseStartPoint.AddSeconds(secondsPassed * spotLengthS + spotMs);
            return rounded;
        }

        /// <summary>
        /// The fallback estimate is two boundaries ahead of now, e.g. with 10 s spots and now at
        /// base+121 this gives base+140.
        /// </summary>
        public DateTime GetFirstQueuedSpotDisplayDate()
        {
            if (FirstPlayTime != DateTime.MinValue) return FirstPlayTime;

            // Note: this should happen only when:
            /* >A zone was closed and then reopened in the same day (i.e. not a
               >close & reopen that happens on successive days). Also we can say that the case
               >reopen and close a zone in the same day in enough; no special conditions.*/
            //So we want this to be rare.
            _logger.Warn($"First Play Time was not set, estimating");
            return GetNextEndOfSpot(GetNextEndOfSpot(_clock.Now, _masterStuff.currentLoop), _masterStuff.currentLoop);
        }

        /// <summary>
        /// Lays spots back to back from the zone's next display time, snapped to a boundary,
        /// without snapping later starts. MustSkip spots get DateTime.MaxValue and stay out of the
        /// chain. Errors are logged, not thrown.
        /// </summary>
        public void RecalculatePlaylistEstimatedDisplayTimes(ThreadSafeList<ISpot> playlist, [CanBeNull] ILoop loop = null)
        {
            try
            {
                var midTime = GetFirstPlaylistDisplayTime(loop ?? _masterStuff.currentLoop);

                foreach (var spot in playlist.ToList())
                {
                    if (spot.MustSkip)
                    {
                        if (spot.EstimatedDisplayDateTime != DateTime.MaxValue)
                        {
                            // An inform to the user that this feature is not supported in clock sync
                            _logger.Warn("Skipping spots in clock sync! You may be using a programmatic feature unsupported on clock sync");
                        }
                        spot.EstimatedDisplayDateTime = DateTime.MaxValue;
                    }
                    else
                    {
                        spot.EstimatedDisplayDateTime = midTime;
                        midTime = spot.EstimatedDisplayDateTime.AddMilliseconds(spot.AdjustedDurationInMs);
                    }
                    if (_logExpectedPlayTimes)
                    {
                        _logger.DebugFormat("Spot {0} starting at {1}", spot.Bundle?.FirstOrDefault()?.DesignID, spot.EstimatedDisplayDateTime.ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error recalculating estimated display times", e);
            }
        }

        /// <summary>
        /// Reads the zone's next display time under its TimeCalculationLock and snaps it, keeping a
        /// time that already sits on a boundary.
        /// </summary>
        private DateTime GetFirstPlaylistDisplayTime(ILoop loop)
        {
            lock (_view.TimeCalculationLock)
            {
                var nextSpot = _view.GetNextSpotDisplayTime();
                return GetNextEndOfSpot(nextSpot.AddSeconds(-1), loop);
            }
        }
    }

    /// <summary>
    /// Places a time within repeating loops counted from ClockSync.BaseStartPoint. A loop with no spots
    /// (total duration zero) counts as loop 0 with the time at its start. Example:
    /// base+250 s with a 60 s loop gives LoopsSinceStart 4, SecondsBetweenRefAndLoopStart 240,
    /// SecondsIntoCurrentLoop 10, CurrentLoopNumber 3.
    /// </summary>
    public class LoopIteration : ILoopIteration
    {

        /// <summary>
        /// SecondsBetweenRefAndLoopStart is fixed here from LoopLengthSeconds, so it must be
        /// computed after it; later changes through the LoopLengthSeconds setter do not update it.
        /// </summary>
        public LoopIteration(DateTime desiredStartTime, ILoop loop)
        {
            StartTime = desiredStartTime;
            Loop = loop;
            SecondsSinceStart = (int)(desiredStartTime - ClockSync.BaseStartPoint).TotalSeconds;
            LoopLengthSeconds = loop.Spots.Sum(x => x.DurationS);
            SecondsBetweenRefAndLoopStart = LoopsSinceStart * LoopLengthSeconds;
        }

        public int LoopLengthSeconds { get; set; }

        public DateTime StartTime { get; }
        public int SecondsSinceStart { get; }
        public int SecondsBetweenRefAndLoopStart { get; }

        public int LoopsSinceStart => LoopLengthSeconds == 0 ? 0 : SecondsSinceStart / LoopLengthSeconds;

        public int CurrentLoopNumber => LoopsSinceStart - 1;
        public int NextLoopNumber => LoopsSinceStart;
        public int SecondsIntoCurrentLoop => LoopLengthSeconds == 0 ? 0 : SecondsSinceStart % LoopLengthSeconds;

        private ILoop Loop { get; }

        /// <summary>
        /// Snaps a time down to a spot boundary measured from this loop's start: with a 60 s loop,
        /// a time of base+250 and 10 s spots, base+255 gives base+250.
        /// </summary>
        public DateTime GetSpotStartTimeFromTime(DateTime timeInSpot)
        {
            var secondsPast = (int) (timeInSpot - ClockSync.BaseStartPoint).TotalSeconds -
                              SecondsBetweenRefAndLoopStart;
            var spotLength = GetEstimatedSpotLength(Loop);
            var multiple =
                secondsPast / spotLength;
            var rounded =
                ClockSync.BaseStartPoint.AddSeconds(SecondsBetweenRefAndLoopStart + multiple * spotLength);
            return rounded;
        }

        /// <summary>
        /// Falls back to 10 seconds when there is no loop or its MinSpotLength is 0.
        /// </summary>
        public static int GetEstimatedSpotLength(ILoop loop)
        {
            return loop == null || loop.MinSpotLength == 0 ? 10 : loop.MinSpotLength;
        }
    }

}
