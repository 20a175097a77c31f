/*
 * Scheduler jobs that carry a name, plus a generic variant with a Data payload that the
 * Scheduler's SubmitJob overloads pass to callbacks.
 */
namespace Elnero.Playback.Client.Shared.Kernel {
    public class KernelJob : Hardcodet.Scheduling.Job, Elnero.Playback.Client.Shared.Kernel.Interfaces.IJob {
        public KernelJob(string name){
            Name = name;
        }
    }

    public class KernelJob<T> : KernelJob, Elnero.Playback.Client.Shared.Kernel.Interfaces.IJob<T> {
        public T Data { get; set; }

        public KernelJob(string name)
            : base(name) {
        }
    }
}
