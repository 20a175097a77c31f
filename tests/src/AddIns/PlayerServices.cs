using TorroRen.ServiceStack;
using Xunit;

namespace Tests.AddIns
{
    /// <summary>
    /// Starts the player's services once, as the player does: ServiceManager.DefaultInitialise (which initialises
    /// Mono.Addins in the folder of TorroRen.dll, where the add-in root TorroRen.Client.exe and the add-ins are) and Run.
    /// </summary>
    public class PlayerServices
    {
        private static readonly object Mutex = new object();
        private static bool _started;

        public PlayerServices()
        {
            lock (Mutex)
            {
                if (_started)
                    return;
                ServiceManager.DefaultInitialise();
                ServiceManager.Run();
                _started = true;
            }
        }
    }

    [CollectionDefinition("AddIns")]
    public class AddInsCollection : ICollectionFixture<PlayerServices>
    {
    }
}
