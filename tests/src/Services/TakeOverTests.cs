/*
 * Drives the player's take-over service with responses shaped like the CMS's and checks the jobs
 * and invocations that follow. Receive replaces the service's take-overs with the given lists, and
 * an empty pair withdraws them. Jobs reads the kernel scheduler's jobs by name, and Command sends
 * a text command to the management TCP port. Next waits for an invocation that OnRun has recorded.
 * Only an instance built with a null player subscribes OnRun, and Dispose removes it under the
 * same condition. Each test returns early once RunThere has handed it over.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Player.Core.Services.TakeOverMessage;
using Player.Core.Services.TakeOverMessage.Models;
using TorroRen.Common;
using TorroRen.ServiceStack;
using Xunit;
using KernelScheduling = Elnero.Playback.Client.Shared.Kernel.Scheduling;
using TakeOverEventMessage = TorroRen.Common.TakeOverEventMessage;

namespace Tests.Services
{
    [Collection("TorroRen player")]
    public class TakeOverTests : IDisposable
    {
        /// <summary>
        /// The Unix epoch, used to turn the seconds in _now and in StartUTC/EndUTC into UTC
        /// DateTimes that can be compared with job start times.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Holds one string per invocation, such as "Override True", so Next can block until one
        /// arrives.
        /// </summary>
        private readonly BlockingCollection<string> _events = new BlockingCollection<string>();
        /// <summary>
        /// Zone, bundle and design are new per test instance, so invocations left by another test
        /// show up as "False" in OnRun.
        /// </summary>
        private readonly Guid _zone = Guid.NewGuid();
        private readonly Guid _bundle = Guid.NewGuid();
        private readonly Guid _design = Guid.NewGuid();
        /// <summary>
        /// Whole seconds since the epoch, fixed at construction. Every window is an offset from it,
        /// such as StartUTC = _now + 60.
        /// </summary>
        private readonly long _now = (long)(DateTime.UtcNow - Epoch).TotalSeconds;
        private readonly Core.Player _player;

        public TakeOverTests(Core.Player player)
        {
            _player = player;
            // The handler goes on the static service, so it must be removed in Dispose or it would
            // outlive the test.
            if (player == null) ServiceManager.TakeOverService.OnRunTakeOver += OnRun;
        }

        public void Dispose()
        {
            if (_player == null) ServiceManager.TakeOverService.OnRunTakeOver -= OnRun;
        }

        /// <summary>
        /// Records the state and whether the invocation names this test's zone and bundle. For
        /// example, an override of this zone gives "Override True".
        /// </summary>
        private void OnRun(TakeOverInvokeModel model) => _events.Add(model.State + " " + (model.ZoneID == _zone && model.BundleID == _bundle));

        /// <summary>What the CMS sends: the given take-overs and one design of their bundle.</summary>
        private void Receive(List<TakeOverScheduledMessage> scheduled, List<TakeOverEventMessage> events) =>
            ServiceManager.TakeOverService.OnResponse(new TakeOverResponse
            {
                TakeOverMessages = scheduled, TakeOverEventMessages = events,
                Designs = new List<Design> { new Design { DesignID = _design, BundleID = _bundle, URN = Core.Player.OnDisk[0], Checksum = Core.Player.Checksum(Core.Player.OnDisk[0]), DurationMs = 10000 } },
                DynamicContent = new List<DynamicContent>(), DesignConditions = new List<DesignCondition>(), DesignScheduleItems = new List<DesignScheduleItem>()
            });

        /// <summary>
        /// Returns the underlying Hardcodet jobs, whose Name, JobId and StartTime the assertions
        /// read.
        /// </summary>
        private static List<Hardcodet.Scheduling.Job> Jobs(params string[] names) => KernelScheduling.Scheduler.GetAllJobsByName(names).Select(x => x.ManagedJob).ToList();

        private static void Command(string command)
        {
            // If the setting is absent, the empty default makes int.Parse throw, which fails the
            // test.
            var port = int.Parse(ServiceManager.ConfigurationService.GetValue("TorroRen.Management", "TorroRen.Management.Port", string.Empty));
            using (var client = new TcpClient("127.0.0.1", port))
            using (var stream = client.GetStream())
            {
                var bytes = Encoding.ASCII.GetBytes(command);
                stream.Write(bytes, 0, bytes.Length);
                // ReadToEnd returns only when the server closes the connection, so this waits for
                // the whole reply before checking it.
                Assert.Contains("success", new StreamReader(stream, Encoding.ASCII).ReadToEnd());
            }
        }

        private string Next()
        {
            string e;
            // Fails after ten seconds without an invocation instead of hanging.
            Assert.True(_events.TryTake(out e, TimeSpan.FromSeconds(10)), "no take-over event");
            return e;
        }

        [Fact]
        public void TcpTakeOverStartsAndStops()
        {
            if (Core.Player.RunThere(_player, this)) return;
            var code = "code-" + _zone.ToString("N");
            Receive(new List<TakeOverScheduledMessage>(), new List<TakeOverEventMessage>
            {
                new TakeOverEventMessage { TakeOverID = Guid.NewGuid(), ZoneID = _zone, BundleID = _bundle, StartUTC = _now - 60, EndUTC = _now + 600, SpotLength = 10, TriggerCode = code, Duration = 3600 }
            });

            // The trigger code matches the event's TriggerCode, which is how the command picks
            // this take-over.
            Command("takeover;start;" + code);
            Assert.Equal("Override True", Next());
            // It resumes by itself at the earlier of its end and now plus its duration: here its end.
            Assert.Equal(Epoch.AddSeconds(_now + 600), Jobs("TakeOverEventResume").Single().StartTime.UtcDateTime);

            Command("takeover;stop;" + code);
            Assert.Equal("Regular True", Next());
            // Stopping removes the pending resume job as well as restoring the zone.
            Assert.Empty(Jobs("TakeOverEventResume"));
        }

        [Fact]
        public void ScheduledTakeOverGetsItsJobsInItsUtcWindow()
        {
            if (Core.Player.RunThere(_player, this)) return;
            Receive(new List<TakeOverScheduledMessage>
            {
                new TakeOverScheduledMessage { TakeOverID = Guid.NewGuid(), ZoneID = _zone, BundleID = _bundle, IsOverrideLoop = true, StartUTC = _now + 60, EndUTC = _now + 120, SpotLength = 10 }
            }, new List<TakeOverEventMessage>());

            var names = new[] { TakeOverService.TakeOverPrepareOverrideName, TakeOverService.TakeOverOverrideName, TakeOverService.TakeOverResumeName };
            // Ordering by start time lets the names, play types and times be compared position by
            // position.
            var jobs = Jobs(names).OrderBy(j => j.StartTime).ToList();
            Assert.Equal(names, jobs.Select(j => j.Name));
            Assert.Equal(new[] { "Prepare", "Override", "Resume" }, jobs.Select(j => new TakeOverMessageJobIdWrapper(j.JobId).PlayType.ToString()));
            // Prepare runs 30 s before the start: start _now + 60 gives _now + 30. Override runs
            // at _now + 60 and Resume at the end, _now + 120.
            Assert.Equal(new[] { Epoch.AddSeconds(_now + 30), Epoch.AddSeconds(_now + 60), Epoch.AddSeconds(_now + 120) }, jobs.Select(j => j.StartTime.UtcDateTime));

            // Withdrawn before it starts: its jobs go and the zone is not touched.
            Receive(new List<TakeOverScheduledMessage>(), new List<TakeOverEventMessage>());
            Assert.Empty(Jobs(names));
            // No invocation was queued, so the zone was never switched.
            Assert.Empty(_events);
        }

        [Fact]
        public void ZoneStartKeepsTheOtherZonesTakeOvers()
        {
            if (Core.Player.RunThere(_player, this)) return;
            var otherZone = Guid.NewGuid();
            Receive(new[] { _zone, otherZone }.Select(zone => new TakeOverScheduledMessage
            {
                TakeOverID = Guid.NewGuid(), ZoneID = zone, BundleID = _bundle, IsOverrideLoop = true, StartUTC = _now + 60, EndUTC = _now + 120, SpotLength = 10
            }).ToList(), new List<TakeOverEventMessage>());

            // Zone start reschedules _zone's take-overs, and the assertion checks that the other
            // zone still has its three jobs.
            ServiceManager.TakeOverService.RescheduleTakeOverOnZoneStart(_zone, 1920, 1080);

            var names = new[] { TakeOverService.TakeOverPrepareOverrideName, TakeOverService.TakeOverOverrideName, TakeOverService.TakeOverResumeName };
            Assert.Equal(3, Jobs(names).Count(j => new TakeOverMessageJobIdWrapper(j.JobId).ZoneId == otherZone));
            // Withdraws both take-overs so their jobs do not stay in the shared player for later
            // tests.
            Receive(new List<TakeOverScheduledMessage>(), new List<TakeOverEventMessage>());
        }

        [Fact]
        public void CheckInInsideAnOverridingTakeOverDoesNotStartItAgain()
        {
            if (Core.Player.RunThere(_player, this)) return;
            var takeOver = new List<TakeOverScheduledMessage>
            {
                new TakeOverScheduledMessage { TakeOverID = Guid.NewGuid(), ZoneID = _zone, BundleID = _bundle, IsOverrideLoop = true, StartUTC = _now - 10, EndUTC = _now + 600, SpotLength = 10 }
            };
            // The window began 10 s ago, so receiving it starts the override at once.
            Receive(takeOver, new List<TakeOverEventMessage>());
            Assert.Equal("Override True", Next());

            Receive(takeOver, new List<TakeOverEventMessage>());
            // Sending the same take-over again while it overrides must queue nothing within three
            // seconds. Any string that does arrive becomes the failure message.
            Assert.False(_events.TryTake(out var again, TimeSpan.FromSeconds(3)), again);

            Receive(new List<TakeOverScheduledMessage>(), new List<TakeOverEventMessage>());
            // Withdrawing the running take-over returns this zone to regular play.
            Assert.Equal("Regular True", Next());
        }
    }
}
