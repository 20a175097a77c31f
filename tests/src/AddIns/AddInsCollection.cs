using Xunit;

namespace Tests.AddIns
{
    /// <summary>
    /// The player's core (Tests.Core.Player: ServiceManager.DefaultInitialise and Run in an AppDomain of its own),
    /// which initialises Mono.Addins in the folder of TorroRen.dll, where the add-in root and the add-ins are.
    /// </summary>
    [CollectionDefinition("AddIns")]
    public class AddInsCollection : ICollectionFixture<Tests.Core.Player>
    {
    }
}
