/*
 * Tests the watchdog monitors, which turn player log lines published on EventAggregator into
 * events, and the action that kills the player. Log publishes a line as though read from the
 * player's log. Expect subscribes first and completes a task on the first matching payload.
 * Playout-frozen cases run PlayoutScenario in a separate AppDomain with a one-second timeout
 * config. They run against a dummy process whose exit shows whether the kill happened.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Elnero.Splash.Player.Watchdog.Actions;
using Elnero.Splash.Player.Watchdog.Events;
using Elnero.Splash.Player.Watchdog.Extensions;
using Elnero.Splash.Player.Watchdog.Helpers;
using Elnero.Splash.Player.Watchdog.Monitors;
using Xunit;

namespace Tests.Watchdog
{
    [Collection("player-process")]
    public class WatchdogTests
    {
        /// <summary>
        /// The prefix that marks the player's operating-times line. The times follow it, as in
        /// "[(0, 86400, 127)]".
        /// </summary>
        private const string OperatingTimesLine = "INFO Player.Core.Services.OperatingHours.OperatingTimesService - Operating Times: ";

        private static void Log(string line)
        {
            // Timestamp is now, while RawLine carries a fixed timestamp before the text.
            EventAggregator.GetEvent<PlayerLogLineLogged>().Publish(new PlayerLogLineLogged.Payload
            {
                Timestamp = DateTime.Now,
                Line = line,
                RawLine = "2026-01-01 10:00:00,000 " + line
            });
        }

        /// <summary>
        /// Tests call this before Log so the subscription exists when the line is published.
        /// </summary>
        private static Task<TPayload> Expect<TEvent, TPayload>(Func<TPayload, bool> match) where TEvent : Event<TPayload>, new()
        {
            var received = new TaskCompletionSource<TPayload>();
            EventAggregator.GetEvent<TEvent>().Subscribe(p =>
            {
                if (match(p))
                {
                    // TrySetResult ignores later matches once the task has completed.
                    received.TrySetResult(p);
                }
            });
            return received.Task;
        }

        /// <summary>
        /// Runs the playout monitors in their own AppDomain: it gives them an App.config with a one
        /// second PlayerTimeoutInSeconds and its own event bus, and unloading it stops their timers.
        /// </summary>
        public class PlayoutScenario : MarshalByRefObject
        {
            /// <summary>
            /// Starts the monitors and the kill action before logging the operating times, then
            /// reports whether PlayoutFrozen arrived within waitMs.
            /// </summary>
            public bool PlayoutFrozenAfter(string operatingTimes, int waitMs)
            {
                new OperatingHoursChangedMonitor().Start();
                new PlayoutFrozenMonitor().Start();
                new KillPlayerAction().Start();
                var frozen = Expect<PlayoutFrozen, PlayoutFrozen.Payload>(p => true);

                Log(OperatingTimesLine + operatingTimes);

                return frozen.Wait(waitMs);
            }
        }

        private static bool PlayoutFrozenAfter(string operatingTimes, Process player, int waitMs)
        {
            var config = Path.GetTempFileName();
            // A one-second PlayerTimeoutInSeconds keeps the frozen case within the test's waits.
            File.WriteAllText(config, "<configuration><appSettings><add key=\"PlayerTimeoutInSeconds\" value=\"1\" /></appSettings></configuration>");
            var domain = Harness.CreateDomain("Watchdog", new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = config
            });
            try
            {
                // PlayoutScenario derives from MarshalByRefObject, so this is a proxy and the
                // method runs in the new domain.
                var scenario = (PlayoutScenario)domain.CreateInstanceAndUnwrap(typeof(PlayoutScenario).Assembly.FullName,
                    typeof(PlayoutScenario).FullName);
                var frozen = scenario.PlayoutFrozenAfter(operatingTimes, waitMs);
                // The kill runs beside the other PlayoutFrozen subscribers: the domain stays until it is done.
                player.WaitForExit(frozen ? waitMs : 0);
                return frozen;
            }
            finally
            {
                // The domain is unloaded before its config file is deleted.
                AppDomain.Unload(domain);
                File.Delete(config);
            }
        }

        // A stand-in player: a long sleep whose command line names the player's exe.
        private static Process StartDummyPlayer()
        {
            var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "watchdog-tests")).FullName;
            // A process named as the player's: "mono" (a shell) with TorroRen.Client.exe among its arguments.
            var exe = Path.Combine(directory, "mono");
            if (!File.Exists(exe))
            {
                // The copy of /bin/sh is named mono, so the process looks like the player's. It is
                // copied once and reused.
                File.Copy("/bin/sh", exe);
            }
            // With -c, sh takes the next argument, TorroRen.Client.exe, as $0. The name is on the
            // command line but has no effect on the 60 s sleep.
            return Process.Start(new ProcessStartInfo(exe, "-c \"sleep 60; true\" TorroRen.Client.exe") { UseShellExecute = false });
        }

        [Fact]
        public void RunningLine_PublishesPlayerStarted()
        {
            new PlayerStartedMonitor().Start();
            // Matches only the version in brackets on the logged line.
            var started = Expect<PlayerStarted, PlayerStarted.Payload>(p => p.Version == "9.8.7.6");

            Log("INFO TorroRen.ServiceStack.ServiceManager - Running TorroRen [9.8.7.6]");

            Assert.True(started.Wait(5000));
        }

        [Fact]
        public void CheckInLine_PublishesNextCheckInInUtc()
        {
            new CheckInScheduledMonitor().Start();
            // The log gives 01/02/2030, read as month first, so the expected moment is 2 January
            // 2030 03:04:05 UTC.
            var expected = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            var scheduled = Expect<CheckInScheduled, CheckInScheduled.Payload>(p => p.NextCheckInTime == expected);

            Log("INFO TorroRen.Network.NetworkService - Next check in scheduled (UTC [01/02/2030 03:04:05])");

            Assert.True(scheduled.Wait(5000));
        }

        /// <summary>
        /// The first case is open all day on all seven days, so the player must be killed.
        /// </summary>
        [Theory]
        [InlineData("[(0, 86400, 127)]", true)]
        [InlineData("[(0, 86400, )]", false)] // the player logs a face without days as "(start, duration, )": no day is within hours
        public void NoDesignPlayed_KillsPlayerOnlyInsideOperatingHours(string operatingTimes, bool killed)
        {
            var player = StartDummyPlayer();
            try
            {
                // When no kill is expected, a shorter wait is enough to show that none happens.
                Assert.Equal(killed, PlayoutFrozenAfter(operatingTimes, player, killed ? 5000 : 2500));
                Assert.Equal(killed, player.HasExited);
            }
            finally
            {
                // Ends the dummy player if the watchdog did not, so no 60 s sleeper is left
                // behind.
                if (!player.HasExited)
                {
                    player.Kill();
                }
            }
        }

        [Fact]
        public void NoDesignPlayed_KillsPlayerInsideHoursThatBeganYesterdayEvening()
        {
            // Hours starting an hour after this time of day and lasting till half an hour from now: they began yesterday.
            var start = ((int)DateTime.Now.TimeOfDay.TotalSeconds + 3600) % DateTimeHelper.SecondsAtMidnight;
            // Taking a day as SecondsAtMidnight, at 10:00 the hours run from 11:00 yesterday until
            // 10:30 today, which covers now.
            NoDesignPlayed_KillsPlayerOnlyInsideOperatingHours($"[({start}, {DateTimeHelper.SecondsAtMidnight - 1800}, 127)]", true);
        }

        [Fact]
        public void Days_SingleDayIsNotAll()
        {
            // The Monday flag alone yields Monday alone, not every day.
            Assert.Equal(new[] { DaysOfTheWeek.Monday }, 1.Days().ToArray());
        }

        [Fact]
        public void Checked_MondayMaskHoldsMondayOnly()
        {
            // Checked tests a DayOfWeek against a flag mask. The Monday mask must match Monday
            // only.
            Assert.Equal("Monday", string.Join(",", Enum.GetValues(typeof(DayOfWeek)).Cast<DayOfWeek>().Where(d => ((int)DaysOfTheWeek.Monday).Checked(d))));
        }
    }
}
