/*
 * Turns check-in names received from outside into scheduler job runs. A subclass supplies a
 * dictionary from check-in names to job names, and every lookup lowercases the incoming name
 * first, so "Network" and "network" reach the same job. executeEachCheckIn logs and skips unknown
 * names and hands each known one to executeSingleCheckIn, while executeAllCheckIns runs every
 * mapped job.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Elnero.Playback.Client.Shared.Logging;
using Elnero.Playback.Client.Shared.Kernel;
using TorroRen.ServiceStack;

namespace TorroRen.Network
{
    public abstract class ApiCheckInHandler
    {
        private static readonly ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly Scheduler scheduler;
        /// <summary>
        /// Keys must be lowercase to ever match, because every lookup lowercases the name before
        /// searching.
        /// </summary>
        private readonly Dictionary<string, string> checkInMapping;

        protected ApiCheckInHandler(Scheduler scheduler, Dictionary<string, string> checkInMapping)
        {
            this.scheduler = scheduler;
            this.checkInMapping = checkInMapping;
        }

        public bool hasCheckIn(string checkInType)
        {
            // A null name throws here instead of returning false, since ToLower is called on it.
            return this.checkInMapping.ContainsKey(checkInType.ToLower());
        }

        public void executeEachCheckIn(string[] checkIns)
        {
            // Each executeSingleCheckIn call catches its own errors, so one failing job does not
            // stop later names; {"Dynamic", "foo"} runs DynamicContentRefreshService and logs
            // "foo".
            foreach (var checkIn in checkIns)
            {
                if (this.hasCheckIn(checkIn))
                {
                    this.executeSingleCheckIn(checkIn);
                }
                else
                {
                    logger.InfoFormat("unknown checkin received: {0}. Ignoring checkin.", checkIn.ToLower());
                }
            }
        }

        public void executeAllCheckIns()
        {
            // One try wraps the whole loop, so an exception from one job ends it and later jobs in
            // the mapping are not run on that call.
            try
            {
                foreach (var jobName in this.checkInMapping.Values.ToList())
                {
                    logger.DebugFormat("Executing job [{0}].", jobName);
                    var success = this.scheduler.TryExecuteJobByName(jobName);
                }
            }
            catch (System.Exception error)
            {
                logger.Error("An error occurred checking in with the server", error);
            }
        }

        public void executeSingleCheckIn(string checkInType)
        {
            try
            {
                var jobName = this.getCheckInName(checkInType.ToLower());
                logger.DebugFormat("Executing job [{0}].", jobName);
                var success = this.scheduler.TryExecuteJobByName(jobName);
            }
            catch (System.Exception error)
            {
                logger.Error("An error occurred checking in with the server", error);
            }
        }

        private string getCheckInName(string name)
        {
            return checkInMapping[name.ToLower()];
        }
    }
}
