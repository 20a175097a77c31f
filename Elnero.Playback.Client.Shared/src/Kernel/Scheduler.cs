/*
 * Extends the Hardcodet scheduler with lookups by job name, typed submission for KernelJob
 * callbacks, and running a pending job right away. Job exceptions reach a handler typed on IJob
 * through a bridge set up in the constructor.
 */
using System;
using System.Linq;
using Elnero.Playback.Client.Shared.Collections;
using Elnero.Playback.Client.Shared.Kernel.Interfaces;
using Hardcodet.Scheduling;

namespace Elnero.Playback.Client.Shared.Kernel {
    public class Scheduler : Hardcodet.Scheduling.Scheduler, IExtendedScheduler {
        public ThreadSafeList<JobContext> GetAllJobsByName(params string[] names)
        {
            // Returns a snapshot of the matching contexts. Names must match exactly, and later
            // scheduling changes are not reflected.
            return new ThreadSafeList<JobContext>(this.Jobs.Where(x => names.Contains(x.ManagedJob.Name)));
        }

        public Scheduler() {
            // Forwards base failures to the hiding property below. A job that is not an IJob
            // arrives as null, and with no handler set nothing is called.
            base.JobExceptionHandler = (job, e) => JobExceptionHandler?.Invoke(job as IJob, e);
        }

        public new Action<IJob, Exception> JobExceptionHandler { get; set; }

        public void SubmitJob(KernelJob job, Action<KernelJob> callback) {
            // The wrapper casts the job back to KernelJob, so the callback receives the submitted
            // job.
            SubmitJob((Job) job, j => callback((KernelJob) j));
        }

        public void SubmitJob<T>(KernelJob<T> job, Action<KernelJob<T>, T> callback) {
            SubmitJob((Job) job, j => callback((KernelJob<T>) j, ((KernelJob<T>) j).Data));
        }

        public void SubmitJob<T>(KernelJob<T> job, Action<KernelJob, T> callback) {
            SubmitJob((Job) job, j => callback((KernelJob) j, ((KernelJob<T>) j).Data));
        }

        public Job TryGetJobByName(string name) {
            return GetAllJobsByName(name).Select(x => x.ManagedJob).FirstOrDefault();
        }

        /// <summary>
        /// Runs the pending job of that name now. The job is moved, not copied, so a job that
        /// schedules its successor when it runs still leaves one chain.
        /// </summary>
        public bool TryExecuteJobByName(string name) {
            var context = GetAllJobsByName(name).FirstOrDefault();
            // Returns false when no job has that name or the cancel did not succeed; nothing is
            // resubmitted in that case.
            if (context == null || !CancelJob(context.ManagedJob.JobId)) {
                return false;
            }

            // Setting the start to now makes the resubmitted job due immediately, with its
            // original callback.
            context.ManagedJob.StartTime = DateTimeOffset.Now;
            SubmitJob(context.ManagedJob, context.Callback);
            return true;
        }
    }
}
