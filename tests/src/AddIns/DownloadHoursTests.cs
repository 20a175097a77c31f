using System;
using System.Collections.Generic;
using Elnero.Playback.Client.Shared.Addins;
using Elnero.Playback.Client.Shared.Download;
using Elnero.Playback.Client.Shared.Download.Interfaces;
using Elnero.Playback.Shared.Extensions;
using Elnero.Splash.Player.DownloadHours;
using Elnero.Splash.Player.Extension;
using TorroRen.Common;
using TorroRen.ServiceStack;
using Xunit;

namespace Tests.AddIns
{
    [Collection("AddIns")]
    public class DownloadHoursTests
    {
        [Fact]
        public void DownloadOutsideTheDownloadHoursWaits()
        {
            // The group the download service builds from the rate limiters registered by the add-ins.
            var limiters = new RateLimiterGroup();
            foreach (var limiter in ExtensionLoader.LoadExtensions<IRateLimiter>("/TorroRen/Download/RateLimiters"))
                limiters.Add(limiter);
            var service = ServiceManager.Get<DownloadHoursService>();
            var today = (DaysOfTheWeek)(1 << (((int)DateTime.Now.DayOfWeek + 6) % 7));
            try
            {
                service.OnResponse(DownloadHours(DaysOfTheWeek.All & ~today));
                Assert.False(limiters.TryProcess(1));

                service.OnResponse(DownloadHours(today));
                Assert.True(limiters.TryProcess(1));
            }
            finally
            {
                service.OnResponse(DownloadHours(DaysOfTheWeek.None));
            }
        }

        private static ExtensionResponse DownloadHours(DaysOfTheWeek days)
        {
            var response = new DownloadHoursResponse { DownloadTimes = new List<DownloadTime>() };
            if (days != DaysOfTheWeek.None)
                response.DownloadTimes.Add(new DownloadTime { DownloadTimeID = Guid.NewGuid(), StartTimeS = 0, DurationS = 86400, DaysOfWeek = (int)days });
            return new ExtensionResponse { Payload = SerializationHelper.Serialize(response) };
        }
    }
}
