/*
 * Watches for playout stalls: each played design sets a last-played time, and a timer fires once
 * the configured timeout has passed since then, publishing PlayoutFrozen. Log lines, played
 * designs and operating-hours changes each re-arm the timer for the time still remaining. Outside
 * operating hours the timer is stopped. All handlers and the timer callback take _sync, so the
 * shared time, the hours list and the timer are changed by one thread at a time.
 */
using Elnero.Splash.Player.Watchdog.Classes;
using Elnero.Splash.Player.Watchdog.Events;
using Elnero.Splash.Player.Watchdog.Helpers;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading;

namespace Elnero.Splash.Player.Watchdog.Monitors
{
    public class PlayoutFrozenMonitor : IMonitor
    {
        /// <summary>
        /// Read once per instance from the PlayerTimeoutInSeconds app setting; a missing or
        /// non-integer value makes int.Parse throw while the monitor is constructed.
        /// </summary>
        private readonly TimeSpan _playerTimeout = TimeSpan.FromSeconds(int.Parse(ConfigurationManager.AppSettings["PlayerTimeoutInSeconds"]));
        private DateTime _lastPlayedTime = DateTime.UtcNow;

        private Timer _timer;
        private bool _isOperational = true;
        private readonly object _sync = new object();

        private IList<OperatingTime> _operatingTimes = new List<OperatingTime>();

        public void Start()
        {
            EventAggregator.GetEvent<OperatingHoursChanged>().Subscribe(OnEvent);
            EventAggregator.GetEvent<DesignPlayed>().Subscribe(OnEvent);
            EventAggregator.GetEvent<PlayerLogLineLogged>().Subscribe(OnEvent);

            // Created disabled, so timing starts only once an event reschedules the timer; the
            // null checks on _timer cover events that arrive before this line runs.
            _timer = new Timer(OnTimer, null, Timeout.Infinite, Timeout.Infinite);
        }

        protected void OnEvent(OperatingHoursChanged.Payload payload)
        {
            lock (_sync)
            {
                _operatingTimes = payload.OperatingTimes;
                RescheduleTimer();
            }
        }

        protected void OnEvent(DesignPlayed.Payload payload)
        {
            lock (_sync)
            {
                _lastPlayedTime = payload.PlayedTime;
                RescheduleTimer();
            }
        }

        protected void OnEvent(PlayerLogLineLogged.Payload payload)
        {
            lock (_sync)
            {
                RescheduleTimer();
            }
        }

        private void RescheduleTimer()
        {
            if (OperatingHoursHelper.IsOperational(_operatingTimes) == false)
            {
                if (_isOperational)
                {
                    _isOperational = false;
                }
                _timer?.Change(Timeout.Infinite, Timeout.Infinite);
            }
            else
            {
                if (_isOperational == false)
                {
                    _isOperational = true;
                    // On re-entering operating hours the clock restarts from now, so time spent
                    // outside hours does not count as a freeze.
                    _lastPlayedTime = DateTime.UtcNow;
                }
                var newPlayerTimeout = GetTimeToAdd();
                _timer?.Change(newPlayerTimeout, newPlayerTimeout);
            }
        }

        private TimeSpan GetTimeToAdd()
        {
            var utcNow = DateTime.UtcNow;
            // Time remaining until the timeout: with a 60 s timeout and a last play 20 s ago, this
            // gives 40 s, which is used as both the due time and the period.
            return _lastPlayedTime.ToUniversalTime() - utcNow + _playerTimeout;
        }

        private void OnTimer(object state)
        {
            lock (_sync)
            {
                if (DateTime.UtcNow > _lastPlayedTime.Add(_playerTimeout).ToUniversalTime())
                {
                    if (OperatingHoursHelper.IsOperational(_operatingTimes))
                    {
                        EventAggregator.GetEvent<PlayoutFrozen>().Publish(new PlayoutFrozen.Payload
                        {
                            Timestamp = DateTime.Now,
                            LastPlayout = _lastPlayedTime
                        });
                    }
                    // Restarting the clock after a freeze means a lasting stall is reported again
                    // once per further timeout. Publish only queues work items, so calling it
                    // under the lock does not run any handlers here.
                    _lastPlayedTime = DateTime.UtcNow;
                    RescheduleTimer();
                }
            }
        }
    }
}
