using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Elnero.Splash.Player.Watchdog.Actions;
using Elnero.Splash.Player.Watchdog.Events;
using Elnero.Splash.Player.Watchdog.Extensions;
using Elnero.Splash.Player.Watchdog.Monitors;
using Xunit;

namespace Tests.Watchdog
{
    public class WatchdogTests
    {
        static WatchdogTests()
        {
            // The test assembly has no App.config; PlayoutFrozenMonitor reads its timeout from appSettings.
            var settings = ConfigurationManager.AppSettings;
            typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(settings, false);
            settings["PlayerTimeoutInSeconds"] = "1";
        }

        private static void Log(string line)
        {
            EventAggregator.GetEvent<PlayerLogLineLogged>().Publish(new PlayerLogLineLogged.Payload
            {
                Timestamp = DateTime.Now,
                Line = line,
                RawLine = "2026-01-01 10:00:00,000 " + line
            });
        }

        private static Task<TPayload> Expect<TEvent, TPayload>(Func<TPayload, bool> match) where TEvent : Event<TPayload>, new()
        {
            var received = new TaskCompletionSource<TPayload>();
            EventAggregator.GetEvent<TEvent>().Subscribe(p =>
            {
                if (match(p))
                {
                    received.TrySetResult(p);
                }
            });
            return received.Task;
        }

        // A stand-in player: a long sleep whose command line names the player's exe.
        private static Process StartDummyPlayer()
        {
            var directory = Path.Combine(Path.GetTempPath(), "watchdog-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            var exe = Path.Combine(directory, "TorroRen.Client.exe");
            File.Copy("/bin/sleep", exe);
            return Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false });
        }

        [Fact]
        public void RunningLine_PublishesPlayerStarted()
        {
            new PlayerStartedMonitor().Start();
            var started = Expect<PlayerStarted, PlayerStarted.Payload>(p => p.Version == "9.8.7.6");

            Log("INFO TorroRen.ServiceStack.ServiceManager - Running TorroRen [9.8.7.6]");

            Assert.True(started.Wait(5000));
        }

        [Fact]
        public void CheckInLine_PublishesNextCheckInInUtc()
        {
            new CheckInScheduledMonitor().Start();
            var expected = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            var scheduled = Expect<CheckInScheduled, CheckInScheduled.Payload>(p => p.NextCheckInTime == expected);

            Log("INFO TorroRen.Network.NetworkService - Next check in scheduled (UTC [01/02/2030 03:04:05])");

            Assert.True(scheduled.Wait(5000));
        }

        [Fact]
        public void NoDesignPlayedInsideOperatingHours_KillsPlayer()
        {
            var player = StartDummyPlayer();
            try
            {
                new OperatingHoursChangedMonitor().Start();
                new PlayoutFrozenMonitor().Start();
                new KillPlayerAction().Start();
                var frozen = Expect<PlayoutFrozen, PlayoutFrozen.Payload>(p => true);

                Log("INFO Player.Core.Services.OperatingHours.OperatingTimesService - Operating Times: [(0, 86400, 127)]");

                Assert.True(frozen.Wait(5000));
                Assert.True(player.WaitForExit(5000));
            }
            finally
            {
                // Outside operating hours again, so the monitors stay quiet after this test.
                Log("INFO Player.Core.Services.OperatingHours.OperatingTimesService - Operating Times: [(0, 86400, )]");
                if (!player.HasExited)
                {
                    player.Kill();
                }
            }
        }

        [Fact]
        public void NoDesignPlayedOutsideOperatingHours_LeavesPlayer()
        {
            var player = StartDummyPlayer();
            try
            {
                new OperatingHoursChangedMonitor().Start();
                new PlayoutFrozenMonitor().Start();
                new KillPlayerAction().Start();

                // The player logs a face without days as "(start, duration, )": no day is within hours.
                Log("INFO Player.Core.Services.OperatingHours.OperatingTimesService - Operating Times: [(0, 86400, )]");
                Thread.Sleep(200);
                var frozen = Expect<PlayoutFrozen, PlayoutFrozen.Payload>(p => true);

                Assert.False(frozen.Wait(2500));
                Assert.False(player.HasExited);
            }
            finally
            {
                if (!player.HasExited)
                {
                    player.Kill();
                }
            }
        }

        [Fact]
        public void Days_SingleDayIsNotAll()
        {
            Assert.Equal(new[] { DaysOfTheWeek.Monday }, 1.Days());
        }
    }
}
