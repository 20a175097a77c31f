/*
 * Check-in handler for the cloud extender connector: it gives the base class four check-in names
 * and their scheduler jobs, without the emergency check-in that the player handler has.
 */
using Elnero.Playback.Client.Shared.Kernel;
using System.Collections.Generic;

namespace TorroRen.Network
{
    public class CloudExtenderCheckInHandler : ApiCheckInHandler
    {
        private static readonly Dictionary<string, string> CloudExtenderCheckInMapping =
            new Dictionary<string, string>() {
                {"network", "NetworkServiceCheckIn"},
                {"deployment", "DeploymentServiceCheckForUpdate"},
                {"forward", "ForwardAndStore.Refresh"},
                {"dynamic", "DynamicContentRefreshService"}
            };

        public CloudExtenderCheckInHandler(Scheduler scheduler) : base(scheduler, CloudExtenderCheckInMapping)
        {
        }
    }
}
