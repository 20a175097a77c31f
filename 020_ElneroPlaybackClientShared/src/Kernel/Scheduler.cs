using System.Linq;
using Elnero.Playback.Client.Shared.Collections;
using Elnero.Playback.Client.Shared.Kernel.Interfaces;
using Hardcodet.Scheduling;

namespace Elnero.Playback.Client.Shared.Kernel {
    public class Scheduler : Hardcodet.Scheduling.Scheduler, IExtendedScheduler {
        /// <summary>
        /// Keeps jobs whose ManagedJob name is in names. Matching uses default string equality, so
        /// it is case-sensitive. Repeated names add no duplicates.
        /// </summary>
        public ThreadSafeList<JobContext> GetAllJobsByName(string[] names)
        {
            return new ThreadSafeList<JobContext>(this.Jobs.Where(x => names.Contains(x.ManagedJob.Name)));
        }
    }
}
