// Stand-in for the Hardcodet.Scheduling job scheduler library, which no package registry serves.
// Only the members this project calls; jobs really run on a background thread at their time.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Hardcodet.Scheduling
{
    public enum JobState { Active, Running, Finished, Cancelled }

    public class Job
    {
        public string JobId { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; }
        public JobState State { get; internal set; }
        public DateTimeOffset StartTime { get; set; } = DateTimeOffset.Now;
        public DateTimeOffset? EndTime { get; set; }
        public TimeSpan? Interval { get; set; }
        public JobSchedule Run => new JobSchedule(this);

        internal Scheduler Scheduler { get; set; }
        internal bool Paused { get; private set; }

        /// <summary>Removes the job from its scheduler.</summary>
        public void Cancel()
        {
            if (Scheduler == null || !Scheduler.CancelJob(JobId)) State = JobState.Cancelled;
        }

        /// <summary>The job's runs are skipped until Resume; a repeating job keeps its schedule.</summary>
        public void Pause() { Paused = true; }

        public void Resume() { Paused = false; }
    }

    /// <summary>Fluent schedule: Run.From(t).Once(), Run.Every.Minutes(n).From(t), ….Until(t).</summary>
    public class JobSchedule
    {
        private readonly Job job;
        internal JobSchedule(Job job) { this.job = job; }

        public JobSchedule From(DateTimeOffset start) { job.StartTime = start; return this; }
        public JobSchedule Once() { job.Interval = null; return this; }
        public JobSchedule Until(DateTimeOffset end) { job.EndTime = end; return this; }
        public JobInterval Every => new JobInterval(this, job);
    }

    public class JobInterval
    {
        private readonly JobSchedule schedule;
        private readonly Job job;
        internal JobInterval(JobSchedule schedule, Job job) { this.schedule = schedule; this.job = job; }

        public JobSchedule Days(int n) { return Set(TimeSpan.FromDays(n)); }
        public JobSchedule Hours(int n) { return Set(TimeSpan.FromHours(n)); }
        public JobSchedule Minutes(int n) { return Set(TimeSpan.FromMinutes(n)); }
        public JobSchedule Seconds(int n) { return Set(TimeSpan.FromSeconds(n)); }
        private JobSchedule Set(TimeSpan interval) { job.Interval = interval; return schedule; }
    }

    public class JobContext
    {
        internal JobContext(Job job, Action<Job> callback) { ManagedJob = job; Callback = callback; NextExecution = job.StartTime; }
        public Job ManagedJob { get; }
        public DateTimeOffset? NextExecution { get; internal set; }
        public Action<Job> Callback { get; }
    }

    public class Scheduler : IDisposable
    {
        private readonly List<JobContext> jobs = new List<JobContext>();
        private readonly Thread worker;
        private bool disposed;

        public Action<Job, Exception> JobExceptionHandler { get; set; }

        public Scheduler()
        {
            worker = new Thread(Loop) { IsBackground = true, Name = "Scheduler" };
            worker.Start();
        }

        /// <summary>A snapshot of the jobs that have not finished or been cancelled.</summary>
        public IEnumerable<JobContext> Jobs { get { lock (jobs) { return jobs.ToList(); } } }

        public void SubmitJob(Job job, Action<Job> callback)
        {
            if (job == null) throw new ArgumentNullException(nameof(job));
            if (callback == null) throw new ArgumentNullException(nameof(callback));
            lock (jobs)
            {
                if (disposed) throw new ObjectDisposedException(nameof(Scheduler));
                job.State = JobState.Active;
                job.Scheduler = this;
                jobs.Add(new JobContext(job, callback));
                Monitor.PulseAll(jobs);
            }
        }

        public bool CancelJob(string jobId)
        {
            lock (jobs)
            {
                var context = jobs.FirstOrDefault(j => j.ManagedJob.JobId == jobId);
                if (context == null) return false;
                jobs.Remove(context);
                context.ManagedJob.State = JobState.Cancelled;
                Monitor.PulseAll(jobs);
                return true;
            }
        }

        public Job TryGetJob(string jobId)
        {
            lock (jobs) { return jobs.FirstOrDefault(j => j.ManagedJob.JobId == jobId)?.ManagedJob; }
        }

        private void Loop()
        {
            while (true)
            {
                JobContext due;
                lock (jobs)
                {
                    while (true)
                    {
                        if (disposed) return;
                        var next = jobs.Where(j => j.NextExecution.HasValue).OrderBy(j => j.NextExecution.Value).FirstOrDefault();
                        var wait = next == null ? Timeout.InfiniteTimeSpan : next.NextExecution.Value - DateTimeOffset.Now;
                        if (next != null && wait <= TimeSpan.Zero) { due = next; break; }
                        Monitor.Wait(jobs, wait > TimeSpan.FromMinutes(1) || next == null ? TimeSpan.FromMinutes(1) : wait);
                    }
                    Reschedule(due);
                }
                // A thread of its own: a job may hold it for long (waiting for media, say).
                if (!due.ManagedJob.Paused) new Thread(() => Execute(due)) { IsBackground = true, Name = "Job " + due.ManagedJob.Name }.Start();
            }
        }

        /// <summary>Sets the next run of a repeating job, or removes a job that is done.</summary>
        private void Reschedule(JobContext context)
        {
            var job = context.ManagedJob;
            DateTimeOffset? next = null;
            if (job.Interval.HasValue && job.Interval.Value > TimeSpan.Zero)
            {
                next = context.NextExecution.Value + job.Interval.Value;
                var now = DateTimeOffset.Now;
                while (next <= now) next += job.Interval.Value;
                if (job.EndTime.HasValue && next > job.EndTime.Value) next = null;
            }
            context.NextExecution = next;
            if (next == null)
            {
                jobs.Remove(context);
                job.State = JobState.Finished;
            }
        }

        private void Execute(JobContext context)
        {
            try
            {
                context.Callback(context.ManagedJob);
            }
            catch (Exception e)
            {
                JobExceptionHandler?.Invoke(context.ManagedJob, e);
            }
        }

        public void Dispose()
        {
            lock (jobs)
            {
                disposed = true;
                jobs.Clear();
                Monitor.PulseAll(jobs);
            }
        }
    }
}
