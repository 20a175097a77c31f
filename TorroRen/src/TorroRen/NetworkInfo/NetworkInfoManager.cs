/*
 * Process-wide entry point for network identity queries: a lazily created singleton that loads an
 * INetworkInfoManager extension once and forwards the MAC address, hardware key and IP address
 * calls to it.
 */
using System.Net.NetworkInformation;
using System.Reflection;
using Elnero.Playback.Client.Shared.Addins;
using Elnero.Playback.Client.Shared.Logging;
using Hyena;
using TorroRen.ServiceStack;

namespace TorroRen.NetworkInfo
{
    public class NetworkInfoManager : INetworkInfoManager
    {
        private static readonly ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected INetworkInfoManager networkInfoManager;
        protected static NetworkInfoManager instance;
        private static readonly object instanceMutex = new object();

        public static NetworkInfoManager Instance
        {
            get
            {
                // The lock makes concurrent first callers share one instance, so the extension is
                // loaded only once.
                lock (instanceMutex)
                {
                    if (instance == null)
                    {
                        instance = new NetworkInfoManager();
                    }

                    return instance;
                }
            }
        }

        private NetworkInfoManager()
        {
            // The extension path selects a pluggable implementation; the
            // SystemNetNetworkInfoManager type is passed along with it.
            networkInfoManager = ExtensionLoader.LoadExtension<INetworkInfoManager>("/TorroRen/NetworkInfo/NetworkInfoManager",
                typeof(SystemNetNetworkInfoManager));
        }

        public string GetPrimaryMacAddress()
        {
            return networkInfoManager.GetPrimaryMacAddress();
        }

        public string GetHardwareKey()
        {
            return networkInfoManager.GetHardwareKey();
        }

        public string GetPrimaryIPAddress()
        {
            return networkInfoManager.GetPrimaryIPAddress();
        }
    }
}
