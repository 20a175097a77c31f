/*
 * Times one execution at a time for a media element. An end timer elapses once at the execution's
 * adjusted duration, while a one-second progress timer raises quartile or every-second events from
 * a total stopwatch. Set loads the execution and clears its flags, Start runs everything and
 * raises Started, Stop either pauses silently or forces the outstanding events, and Resume
 * restarts with the time the end timer had left. Events carry SignalQueueUpForNext while the
 * execution is still within its duration.
 */
using System;
using System.Threading;
using Elnero.Playback.Client.Shared;
using Elnero.Playback.Client.Shared.Enumerations;
using Elnero.Playback.Client.Shared.Interfaces;
using Elnero.Playback.Client.Shared.Logging;
using Elnero.Playback.Client.Shared.Timers;
using TorroRen.GUI.Views;
using Timer = System.Timers.Timer;

namespace TorroRen.GUI.Controls
{
    public class SimpleMediaElementTimer : IMediaElementTimer
    {
        /// <summary>
        /// A snapshot of one progress evaluation, taken before any event is raised, so that a
        /// deferred raise reports the elapsed time of that moment.
        /// </summary>
        private class EventData
        {
            public bool PollForQueueNext { get; set; }

            public double TotalMillisecondsProgress { get; set; }

            public Playlist.Interfaces.IExecution Execution { get; set; }

            /// <summary>
            /// Quartile flags are marked sent only when the event also carried
            /// SignalQueueUpForNext, so a later tick that can still signal raises that quartile
            /// again.
            /// </summary>
            public bool SetEventsSent => PollForQueueNext;

            public ExecutionState ExecutionState { get; set; }
        }

        /// <summary>
        /// Created afresh by Set and Start and passed in every event of that execution, so handlers
        /// share it; only Running is written here, from timer threads, hence volatile.
        /// </summary>
        public class ExecutionState
        {
            public volatile bool Running;
            public bool SignaledQueueNext;
            public bool CompletedConsumed;
        }

        private static readonly ILogger DefaultStaticLogger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private readonly ILogger _logger;
        /// <summary>
        /// Elapses at the execution's adjusted duration; FinishTicking then stops it together with
        /// the progress timer and both stopwatches.
        /// </summary>
        private readonly ITickableTimer _endTimer;
        /// <summary>
        /// Makes FinishTicking's running check and its stops atomic, so whichever finish comes
        /// first does the stopping and any later one returns.
        /// </summary>
        private readonly object _mutex = new object();
        /// <summary>
        /// The current stopwatch measures since the last Start or Resume and is compared with the
        /// end timer's interval; the total stopwatch measures since Start across pauses and drives
        /// quartile progress.
        /// </summary>
        private readonly IStopwatch _stopwatchCurrent;
        private readonly IStopwatch _stopwatchTotal;
        private readonly ITickableTimer _progressTimer;
        private bool _isStartedEventSent;
        private bool _isFirstQuartileEventSent;
        private bool _isMidpointEventSent;
        private bool _isThirdQuartileEventSent;

        /// <summary>
        /// A floor for the end timer: a 400 ms execution still gets a 1000 ms end timer, so
        /// Designed comes after about one second.
        /// </summary>
        public const int MinimumTimerInterval = 1000;
        private Playlist.Interfaces.IExecution Execution;
        private ExecutionState State = new ExecutionState();


        public event OnExecutionProgressEventHandler OnExecutionProgress;
        public event OnExecutionErrorHandler OnExecutionError;

        private readonly IThreadStarter _threadStarter;

        public SimpleMediaElementTimer() : this(null, null, null, null, null, null)
        {
        }

        public SimpleMediaElementTimer(ILogger logger, ITickableTimer timer, ITickableTimer progressTimer, IStopwatch stopwatchCurrent, IStopwatch stopwatchTotal, IThreadStarter threadStarter)
        {
            _logger = logger ?? DefaultStaticLogger;
            _endTimer = timer ?? new TickableTimer();
            _progressTimer = progressTimer ?? new TickableTimer();
            _stopwatchCurrent = stopwatchCurrent ?? new StopWatchWrapper();
            _stopwatchTotal = stopwatchTotal ?? new StopWatchWrapper();
            _threadStarter = threadStarter ?? new ThreadStarter();

            _progressTimer.Interval = 1000d;

            _endTimer.Elapsed += (s, e) => { FinishTicking(true); };
            _progressTimer.Elapsed += (s, e) => { TrackProgress(); };
        }

        /// <summary>
        /// A stopped current stopwatch marks a finished or paused execution, so a second call
        /// returns without stopping or raising anything again.
        /// </summary>
        private void FinishTicking(bool raiseExecutionComplete)
        {
            lock (_mutex)
            {
                if (!_stopwatchCurrent.IsRunning)
                {
                    return;
                }
                State.Running = false;
                _stopwatchCurrent.Stop();
                _stopwatchTotal.Stop();
                _endTimer.Stop();
                _progressTimer.Stop();

                if (raiseExecutionComplete)
                {
                    RaiseExecutionComplete();
                }
            }
        }

        private void TrackProgress()
        {
            // PollForQueueNext holds while the total stopwatch runs and has not passed the
            // duration: 18000 ms into a 20000 ms spot gives true, and 21000 ms gives false.
            var eventData = new EventData
            {
                PollForQueueNext = _stopwatchTotal.Elapsed.TotalMilliseconds < Execution.AdjustedDurationInMs && _stopwatchTotal.IsRunning,
                TotalMillisecondsProgress = _stopwatchTotal.Elapsed.TotalMilliseconds,
                Execution = Execution,
                ExecutionState = State,
            };
            TrackProgress(eventData);
        }

        /// <summary>
        /// Each unsent threshold is checked in turn, so one late call can raise several quartiles;
        /// EverySecond goes out only on calls that raised no quartile. With 20000 ms, a call at
        /// 5500 ms raises FirstQuartile instead of EverySecond.
        /// </summary>
        private void TrackProgress(EventData eventData)
        {
            var setEventExists = false;

            if (!_isFirstQuartileEventSent && eventData.TotalMillisecondsProgress > eventData.Execution.AdjustedDurationInMs * 0.25)
            {
                RaiseExecutionFirstQuartileReached(eventData);
                setEventExists = true;
            }
            if (!_isMidpointEventSent && eventData.TotalMillisecondsProgress > eventData.Execution.AdjustedDurationInMs * 0.50)
            {
                RaiseExecutionMidpointReached(eventData);
                setEventExists = true;
            }
            if (!_isThirdQuartileEventSent && eventData.TotalMillisecondsProgress > eventData.Execution.AdjustedDurationInMs * 0.75)
            {
                RaiseExecutionThirdQuartileReached(eventData);
                setEventExists = true;
            }

            if (!setEventExists && eventData.PollForQueueNext)
            {
                RaiseExecutionEverySecondProgress(eventData);
            }
        }

        public bool IsInfiniteInterruptTimer => Execution.AdjustedDurationInMs == Int32.MaxValue;

        public bool IsStarted => _endTimer.Enabled;

        /// <summary>
        /// Set must precede Start, because Start and each progress tick read Execution's duration;
        /// Set clears the quartile flags and replaces the ExecutionState without starting anything.
        /// </summary>
        public void Set(Playlist.Interfaces.IExecution execution)
        {
            Execution = execution;
            // Under a second the timer still gets one, to give it time to terminate the MEDIA ELEMENT (and fire the Completed event).
            _endTimer.Interval = execution.AdjustedDurationInMs < MinimumTimerInterval ? 1000d : execution.AdjustedDurationInMs;
            State = new ExecutionState();
            _isStartedEventSent = false;
            _isFirstQuartileEventSent = false;
            _isMidpointEventSent = false;
            _isThirdQuartileEventSent = false;
        }

        public void TerminateTimer()
        {
            _endTimer.Tick();
        }

        /// <summary>
        /// Both stopwatches restart from zero, so Start begins the execution over; Started is
        /// raised with progress 0 and without SignalQueueUpForNext.
        /// </summary>
        public void Start()
        {
            State = new ExecutionState
            {
                Running = true,
                SignaledQueueNext = false,
            };
            _stopwatchCurrent.Reset();
            _stopwatchCurrent.Start();
            _stopwatchTotal.Reset();
            _stopwatchTotal.Start();
            _endTimer.Interval = Execution.AdjustedDurationInMs > MinimumTimerInterval
                ? Execution.AdjustedDurationInMs
                : MinimumTimerInterval;
            _endTimer.Start();
            _progressTimer.Start();
            RaiseExecutionStarted();
        }

        /// <summary>
        /// Evaluates progress at once, outside the one-second cycle, under the same quartile and
        /// queue-next rules as a tick.
        /// </summary>
        public void RaiseExecutionRecognized()
        {
            TrackProgress();
        }

        public void Stop(bool forceTriggeringDesignEvents)
        {
            // A forced stop halts everything, then on another thread raises the quartiles passed
            // but not yet sent, then Designed, none with SignalQueueUpForNext. Stopped at 12000 ms
            // of 20000 ms after FirstQuartile, it raises Midpoint, then Designed.
            if (forceTriggeringDesignEvents)
            {
                FinishTicking(false);
                // Taken before the thread starts, so the events report the elapsed time at the
                // stop; PollForQueueNext false also leaves the quartile flags unset.
                var eventData = new EventData
                {
                    TotalMillisecondsProgress = _stopwatchTotal.Elapsed.TotalMilliseconds,
                    Execution = Execution,
                    PollForQueueNext = false,
                    ExecutionState = State,
                };
                _threadStarter.StartThread(_ =>
                {
                    TrackProgress(eventData);
                    lock (_mutex)
                    {
                        RaiseExecutionComplete(eventData);
                    }
                });
            }
            else
            {
                // Pause: the timers and stopwatches halt without events, and State.Running keeps
                // its value.
                _stopwatchCurrent.Stop();
                _stopwatchTotal.Stop();
                _endTimer.Stop();
                _progressTimer.Stop();
            }
        }

        public void Resume()
        {

            // What remains is the end timer's interval minus the time since the last Start or
            // Resume. A 30000 ms spot paused at 12000 ms leaves 18000; paused again 5000 ms after
            // resuming, it leaves 13000.
            var timerRemaining = _endTimer.Interval - _stopwatchCurrent.Elapsed.TotalMilliseconds;

            _logger.InfoFormat("Resuming after an interrupt: timer has {0} ms left. Timer initial duration was {1} ms, StopWatch is at {2} ms.",
                timerRemaining,
                _endTimer.Interval,
                _stopwatchCurrent.Elapsed.TotalMilliseconds);

            if (timerRemaining >= 0d)
            {
                _endTimer.Interval = timerRemaining;
                _endTimer.Start();
                _progressTimer.Start();
                _stopwatchCurrent.Reset();
                _stopwatchCurrent.Start();
                _stopwatchTotal.Start();
                return;
            }

            // The time is already over, so the stopwatches run again and both timers are ticked at
            // once instead of restarted.
            _stopwatchCurrent.Start();
            _stopwatchTotal.Start();
            _endTimer.Tick();
            _progressTimer.Tick();
        }

        private void RaiseExecutionEverySecondProgress(EventData eventData)
        {
            OnExecutionProgress?.Invoke(this,
                new OnExecutionProgressEventArgs(eventData.Execution, ExecutionProgress.EverySecond, eventData.TotalMillisecondsProgress, eventData.ExecutionState));
        }

        private void RaiseExecutionStarted()
        {
            _isStartedEventSent = true;
            OnExecutionProgress?.Invoke(this, new OnExecutionProgressEventArgs(Execution, ExecutionProgress.Started, 0, State));
        }

        private void RaiseExecutionFirstQuartileReached(EventData eventData)
        {
            if (eventData.SetEventsSent)
            {
                _isFirstQuartileEventSent = true;
            }
            InvokeExecutionProgress(eventData, ExecutionProgress.FirstQuartile);
        }

        private void RaiseExecutionMidpointReached(EventData eventData)
        {
            if (eventData.SetEventsSent)
            {
                _isMidpointEventSent = true;
            }
            InvokeExecutionProgress(eventData, ExecutionProgress.Midpoint);
        }

        private void RaiseExecutionThirdQuartileReached(EventData eventData)
        {
            if (eventData.SetEventsSent)
            {
                _isThirdQuartileEventSent = true;
            }
            InvokeExecutionProgress(eventData, ExecutionProgress.ThirdQuartile);
        }

        private void RaiseExecutionComplete()
        {
            // Natural expiry reports Designed with PollForQueueNext true, so the event goes out
            // with SignalQueueUpForNext.
            RaiseExecutionComplete(new EventData
            {
                TotalMillisecondsProgress = _stopwatchTotal.Elapsed.TotalMilliseconds,
                PollForQueueNext = true,
                Execution = Execution,
                ExecutionState = State,
            });
        }

        private void RaiseExecutionComplete(EventData eventData)
        {
            InvokeExecutionProgress(eventData, ExecutionProgress.Designed);
        }

        private void InvokeExecutionProgress(EventData eventData, ExecutionProgress baseProgress)
        {
            var progress = eventData.PollForQueueNext ? baseProgress | ExecutionProgress.SignalQueueUpForNext : baseProgress;
            OnExecutionProgress?.Invoke(this,
                new OnExecutionProgressEventArgs(eventData.Execution, progress, eventData.TotalMillisecondsProgress, eventData.ExecutionState));
        }

        public void RaiseExecutionError(Exception error)
        {
            OnExecutionError?.Invoke(this, new OnExecutionErrorEventArgs(Execution, error));
        }

        public void Dispose()
        {
            _endTimer?.Dispose();
            _progressTimer?.Dispose();
        }
    }
}
