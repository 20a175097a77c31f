/*
 * Scheduler contract: submit a KernelJob with a completion callback, cancel by job id, and find or
 * run jobs by name. GetAllJobsByName returns a ThreadSafeList, whose enumeration walks a copy
 * taken under its lock.
 */
using System;
using Elnero.Playback.Client.Shared.Collections;
using Hardcodet.Scheduling;

namespace Elnero.Playback.Client.Shared.Kernel.Interfaces {
    public interface IExtendedScheduler {
        void SubmitJob(KernelJob job, Action<KernelJob> callback);

        void SubmitJob<T>(KernelJob<T> job, Action<KernelJob<T>, T> callback);

        void SubmitJob<T>(KernelJob<T> job, Action<KernelJob, T> callback);

        bool CancelJob(string jobId);

        ThreadSafeList<JobContext> GetAllJobsByName(params string[] names);

        bool TryExecuteJobByName(string name);
    }
}
