using Elnero.Splash.Player.DownloadHours;
using Elnero.Splash.Player.PerformanceMonitor;
using Elnero.Splash.Player.ScreenCommands;
using TorroRen.ServiceStack;
using Xunit;

namespace Tests.AddIns
{
    [Collection("AddIns")]
    public class AddInLoadingTests
    {
        [Fact]
        public void ServiceManagerFindsAndInitialisesTheAddInServices()
        {
            // ServiceManager registers an extension service only once its Initialise has succeeded.
            Assert.NotNull(ServiceManager.Get<ScreenCommandsService>());
            Assert.NotNull(ServiceManager.Get<DownloadHoursService>());
            Assert.NotNull(ServiceManager.Get<PerformanceService>());
        }
    }
}
