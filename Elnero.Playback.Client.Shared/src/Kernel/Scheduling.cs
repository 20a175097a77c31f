/*
 * Holds the process-wide Scheduler, created lazily on first access under a lock so concurrent
 * callers share one instance. Its exception handler logs every failed kernel job through this
 * class's logger.
 */
using System;
using System.Reflection;
using Elnero.Playback.Client.Shared.Kernel.Interfaces;
using Elnero.Playback.Client.Shared.Logging;

namespace Elnero.Playback.Client.Shared.Kernel {
    public sealed class Scheduling {
        private static readonly ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod()
                                                                              .DeclaringType);

        private readonly static object schedulerMutex = new object();
        private static Scheduler scheduler;

        public static Scheduler Scheduler {
            get {
                lock (schedulerMutex) {
                    if (scheduler == null) {
                        scheduler = new Scheduler();
                        // Set inside the lock, so every caller receives the scheduler with logging
                        // already attached.
                        scheduler.JobExceptionHandler = (IJob j, Exception e) => {
                            logger.Error("Error in kernel job", e);
                        };
                    }

                    return scheduler;
                }
            }
        }
    }
}
