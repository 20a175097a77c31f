using Xunit;

namespace Tests.Services
{
    /// <summary>
    /// The player services the Services and Playlist tests go through: one Player (its own AppDomain, so no
    /// other class in the process shares its static state), into which each test hands itself with Player.RunThere.
    /// </summary>
    [CollectionDefinition("TorroRen player")]
    public class PlayerServices : ICollectionFixture<Core.Player>
    {
    }
}
