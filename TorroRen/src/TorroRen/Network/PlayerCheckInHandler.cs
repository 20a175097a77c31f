/*
 * Check-in handler for the player connector: it gives the base class five check-in names,
 * including emergency, each tied to the scheduler job name the base class runs on request.
 */
using Elnero.Playback.Client.Shared.Kernel;
using System.Collections.Generic;

namespace TorroRen.Network
{
    public class PlayerCheckInHandler : ApiCheckInHandler
    {

        private static readonly Dictionary<string, string> PlayerCheckInMapping =
            new Dictionary<string, string>() {
                                {"network", "NetworkServiceCheckIn"},
                                {"deployment", "DeploymentServiceCheckForUpdate"},
                                {"forward", "ForwardAndStore.Refresh"},
                                {"emergency", "EmergencyMessagingServiceCheckin"},
                                {"dynamic", "DynamicContentRefreshService"}
                            };

        public PlayerCheckInHandler(Scheduler scheduler) : base(scheduler, PlayerCheckInMapping)
        {
        }
    }
}
