/*
 * Drives EmergencyMessageService on a kernel scheduler owned by each test.
 * SynchronizeSchedulerJobs turns the message list into named prepare, override and resume jobs.
 * The service's events push short strings into a blocking queue, and Next takes them in arrival
 * order. Each string holds the event state, or Prepare, plus whether the zone was the test's zone.
 * Playing polls the service's playing flag, and Dispose disposes the scheduler after each test.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Player.Core.Services.EmergencyMessage;
using Player.Core.Services.EmergencyMessage.Models;
using TorroRen.Playlist.Interfaces;
using Xunit;
using Design = TorroRen.Playlist.Models.Design;
using KernelScheduler = Elnero.Playback.Client.Shared.Kernel.Scheduler;

namespace Tests.Services
{
    [Collection("TorroRen player")]
    public class EmergencyMessageTests : IDisposable
    {
        private readonly KernelScheduler _scheduler = new KernelScheduler();
        private readonly EmergencyMessageService _service;
        /// <summary>
        /// Events are raised from scheduler jobs, so the test waits on this queue with a timeout
        /// instead of reading a plain list.
        /// </summary>
        private readonly BlockingCollection<string> _events = new BlockingCollection<string>();
        private readonly Guid _zone = Guid.NewGuid();
        private readonly Core.Player _player;

        public EmergencyMessageTests(Core.Player player)
        {
            _player = player;
            _service = new EmergencyMessageService(_scheduler);
            // Handlers are attached before any sync, so no event can be missed.
            _service.OnPrepareEmergency += zone => _events.Add("Prepare " + (zone == _zone));
            _service.OnRunEmergency += (state, model) => _events.Add(state + " " + (model.ZoneID == _zone));
        }

        public void Dispose() => _scheduler.Dispose();

        /// <summary>
        /// One on-disk design of 10 s, with the zone overridden from start to end.
        /// </summary>
        private EmergencyMessage Message(DateTime startUtc, DateTime endUtc) => new EmergencyMessage
        {
            EmergencyMessageID = Guid.NewGuid(), ZoneID = _zone, BundleID = Guid.NewGuid(), OverrideLoop = true, SpotLength = 10,
            OverrideLoopStartUTC = startUtc, OverrideLoopEndUTC = endUtc,
            Designs = new List<IDesign> { new Design { DesignID = Guid.NewGuid(), URN = Core.Player.OnDisk[0], DurationMs = 10000 } }
        };

        /// <summary>
        /// Collects the jobs under all four job names and returns the managed jobs, so an empty
        /// result means nothing is scheduled.
        /// </summary>
        private List<Hardcodet.Scheduling.Job> Jobs() => _scheduler.GetAllJobsByName(EmergencyMessageService.EmergencyMessagePrepareOverrideName,
            EmergencyMessageService.EmergencyMessageOverrideName, EmergencyMessageService.EmergencyMessageResumeName, EmergencyMessageService.ResumeNormalPlayName)
            .Select(x => x.ManagedJob).ToList();

        private string Next()
        {
            string e;
            // Waits up to 10 s and fails the test if no event arrives.
            Assert.True(_events.TryTake(out e, TimeSpan.FromSeconds(10)), "no emergency event");
            return e;
        }

        private bool Playing(bool expected)
        {
            // Polls up to 50 times at 20 ms, about one second, until the flag matches. It then
            // returns the current flag, so a wrong state still fails the caller's assert.
            for (var i = 0; i < 50 && _service.IsPlayingOverridingEmergencyMessage(_zone) != expected; i++) Thread.Sleep(20);
            return _service.IsPlayingOverridingEmergencyMessage(_zone);
        }

        [Fact]
        public void MessageOverridesTheZoneAndResumesAtItsEnd()
        {
            if (Core.Player.RunThere(_player, this)) return;
            // Long enough for one more of RunEmergency's 3 s polls should the design not be indexed yet.
            var message = Message(DateTime.UtcNow.AddSeconds(1), DateTime.UtcNow.AddSeconds(7));
            // Start is one second ahead and end is seven, so the jobs run during the test.
            _service.SynchronizeSchedulerJobs(new List<EmergencyMessage> { message });

            // Override and prepare share a start time, so ties are broken by name to give a fixed
            // order.
            var jobs = Jobs().OrderBy(j => j.StartTime).ThenBy(j => j.Name).ToList();
            Assert.Equal(new[] { EmergencyMessageService.EmergencyMessageOverrideName, EmergencyMessageService.EmergencyMessagePrepareOverrideName, EmergencyMessageService.EmergencyMessageResumeName },
                jobs.Select(j => j.Name));
            // Each job id is parsed back through EmergencyMessageJobIdWrapper to check the play
            // type it encodes.
            Assert.Equal(new[] { "Override", "Prepare", "Resume" }, jobs.Select(j => new EmergencyMessageJobIdWrapper(j.JobId).PlayType.ToString()));
            Assert.Equal(new[] { message.OverrideLoopStartUTC, message.OverrideLoopStartUTC, message.OverrideLoopEndUTC }, jobs.Select(j => j.StartTime.UtcDateTime));

            // Override and prepare both fire at the start in no fixed order, so the events are
            // sorted before comparing.
            Assert.Equal(new[] { "Override True", "Prepare True" }, new[] { Next(), Next() }.OrderBy(x => x));
            Assert.True(Playing(true));
            // The resume job at the end raises the Regular state for the same zone.
            Assert.Equal("Regular True", Next());
            Assert.False(Playing(false));
            // No jobs remain after the resume has run.
            Assert.Empty(Jobs());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ScheduledMessageWhoseEndOrStartMovesRunsAtItsNewTimes(bool startMoves)
        {
            // An hour ahead, so no job fires during the test; this fact does not need the player
            // guard.
            var message = Message(DateTime.UtcNow.AddHours(1), DateTime.UtcNow.AddHours(2));
            _service.SynchronizeSchedulerJobs(new List<EmergencyMessage> { message });
            if (startMoves) message.OverrideLoopStartUTC = message.OverrideLoopStartUTC.AddMinutes(30);
            else message.OverrideLoopEndUTC = message.OverrideLoopEndUTC.AddHours(1);
            _service.SynchronizeSchedulerJobs(new List<EmergencyMessage> { message });

            // Three times only, at the moved times: the second sync replaced the earlier jobs
            // rather than adding to them.
            Assert.Equal(new[] { message.OverrideLoopStartUTC, message.OverrideLoopStartUTC, message.OverrideLoopEndUTC },
                Jobs().Select(j => j.StartTime.UtcDateTime).OrderBy(t => t));
        }

        [Fact]
        public void WithdrawnRunningMessageResumesTheZoneAtOnce()
        {
            if (Core.Player.RunThere(_player, this)) return;
            // Start is a second in the past, so the override runs at once.
            var message = Message(DateTime.UtcNow.AddSeconds(-1), DateTime.UtcNow.AddHours(1));
            _service.SynchronizeSchedulerJobs(new List<EmergencyMessage> { message });
            Assert.Equal(new[] { "Override True", "Prepare True" }, new[] { Next(), Next() }.OrderBy(x => x));
            Assert.True(Playing(true));

            // The same message again adds nothing; without it the zone resumes now, not in an hour.
            _service.SynchronizeSchedulerJobs(new List<EmergencyMessage> { message });
            // Resyncing the same message leaves only its resume job.
            Assert.Equal(EmergencyMessageService.EmergencyMessageResumeName, Jobs().Single().Name);
            // An empty list withdraws the message, and the Regular event comes now instead of an
            // hour later.
            _service.SynchronizeSchedulerJobs(new List<EmergencyMessage>());
            Assert.Equal("Regular True", Next());
            Assert.False(Playing(false));
        }
    }
}
