/*
 * Checks that the screen commands, download hours and performance add-in services are each
 * registered with ServiceManager, queried inside the player that the AddIns collection fixture
 * starts.
 */
using Elnero.Splash.Player.DownloadHours;
using Elnero.Splash.Player.PerformanceMonitor;
using Elnero.Splash.Player.ScreenCommands;
using TorroRen.ServiceStack;
using Xunit;

namespace Tests.AddIns
{
    /// <summary>
    /// The collection shares one Tests.Core.Player with the other AddIns test classes, so xUnit
    /// runs them one after another against the same ServiceManager.
    /// </summary>
    [Collection("AddIns")]
    public class AddInLoadingTests
    {
        private readonly Tests.Core.Player _player;

        public AddInLoadingTests(Tests.Core.Player player)
        {
            _player = player;
        }

        [Fact]
        public void ServiceManagerFindsAndInitialisesTheAddInServices()
        {
            // ServiceManager registers an extension service only once its Initialise has succeeded.
            Assert.Equal(new[] { true, true, true }, _player.Run(() => new[]
            {
                ServiceManager.Get<ScreenCommandsService>() != null,
                ServiceManager.Get<DownloadHoursService>() != null,
                ServiceManager.Get<PerformanceService>() != null
            }));
        }
    }
}
