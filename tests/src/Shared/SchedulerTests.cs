/*
 * Tests the kernel Scheduler directly. It covers when one-shot and repeating jobs fire,
 * cancellation, running a named job at once, and passing a job's exception to JobExceptionHandler.
 * Each test disposes its own scheduler. Reset events with five-second waits let the test thread
 * meet the job threads.
 */
using System;
using System.Threading;
using Elnero.Playback.Client.Shared.Kernel;
using Xunit;

namespace Tests.Shared
{
    public class SchedulerTests
    {
        [Fact]
        public void OneShotJobRunsAtItsTimeAndRepeatingJobRunsAgain()
        {
            using (var scheduler = new Scheduler())
            {
                var due = DateTime.Now.AddMilliseconds(300);
                DateTime ranAt = DateTime.MinValue;
                var once = new ManualResetEventSlim();
                var job = new KernelJob<int>("once") { Data = 7 };
                job.Run.From(due).Once();
                // The handler receives the job's Data, 7, as its second argument.
                scheduler.SubmitJob(job, (KernelJob<int> j, int data) => { ranAt = DateTime.Now; Assert.Equal(7, data); once.Set(); });

                var runs = 0;
                var twice = new ManualResetEventSlim();
                var repeating = new KernelJob("repeat");
                repeating.Run.Every.Seconds(1).From(DateTime.Now);
                // Runs may land on different threads, so the count uses Interlocked and the event
                // is set exactly at the second run.
                scheduler.SubmitJob(repeating, j => { if (Interlocked.Increment(ref runs) == 2) twice.Set(); });

                Assert.True(once.Wait(5000));
                // Allows the job to fire up to 20 ms before its due time.
                Assert.True(ranAt >= due.AddMilliseconds(-20));
                Assert.True(twice.Wait(5000));
                // A one-shot job is gone once it has run.
                Assert.Empty(scheduler.GetAllJobsByName("once"));
                // The repeating job stays registered, and the unused name "other" adds nothing.
                Assert.Single(scheduler.GetAllJobsByName("repeat", "other"));
            }
        }

        [Fact]
        public void CancelledJobNeverRunsAndByNameJobRunsNowWithoutCopy()
        {
            using (var scheduler = new Scheduler())
            {
                var cancelledRan = false;
                var cancelled = new KernelJob("cancelled");
                cancelled.Run.From(DateTime.Now.AddMilliseconds(200)).Once();
                scheduler.SubmitJob(cancelled, j => cancelledRan = true);
                // CancelJob returns true for a job still pending.
                Assert.True(scheduler.CancelJob(cancelled.JobId));

                var ran = new ManualResetEventSlim();
                var later = new KernelJob("later");
                later.Run.From(DateTime.Now.AddHours(1)).Once();
                scheduler.SubmitJob(later, j => ran.Set());

                // Returns the very instance that was submitted.
                Assert.Same(later, scheduler.TryGetJobByName("later"));
                // Runs "later" now although it is due in an hour. After that it is neither found
                // nor runnable again.
                Assert.True(scheduler.TryExecuteJobByName("later"));
                Assert.True(ran.Wait(5000));
                Assert.False(scheduler.TryExecuteJobByName("later"));
                Assert.Null(scheduler.TryGetJobByName("later"));
                // Waits past the cancelled job's 200 ms due time before checking it never ran.
                Thread.Sleep(400);
                Assert.False(cancelledRan);
            }
        }

        [Fact]
        public void JobExceptionReachesTheHandler()
        {
            using (var scheduler = new Scheduler())
            {
                Exception seen = null;
                var handled = new ManualResetEventSlim();
                scheduler.JobExceptionHandler = (j, e) => { seen = e; handled.Set(); };
                var job = new KernelJob("fails");
                job.Run.From(DateTime.Now).Once();
                // The exception thrown here must reach the handler rather than end the scheduler.
                scheduler.SubmitJob(job, j => throw new InvalidOperationException("boom"));
                Assert.True(handled.Wait(5000));
                Assert.Equal("boom", seen.Message);
            }
        }
    }
}
