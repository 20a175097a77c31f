/*
 * Checks that the download-hours add-in holds downloads back outside its hours. It gathers the
 * rate limiters registered at the add-ins' extension path into a RateLimiterGroup. It then gives
 * DownloadHoursService a CMS response whose window covers every day but today, and asks the group
 * for one unit. Finally it opens the window for today only and asks again. Both answers are
 * returned from inside the player through Player.Run.
 */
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
        private readonly Tests.Core.Player _player;

        public DownloadHoursTests(Tests.Core.Player player)
        {
            _player = player;
        }

        [Fact]
        public void DownloadOutsideTheDownloadHoursWaits()
        {
            // Outside the hours the group says no (the download processors sleep and ask again); inside, yes.
            Assert.Equal(new[] { false, true }, _player.Run(OutsideThenInside));
        }

        private static bool[] OutsideThenInside()
        {
            // The group the download service builds from the rate limiters the add-ins register.
            var limiters = new RateLimiterGroup();
            foreach (var limiter in ExtensionLoader.LoadExtensions<IRateLimiter>("/TorroRen/Download/RateLimiters"))
                limiters.Add(limiter);
            var service = ServiceManager.Get<DownloadHoursService>();
            // This maps .NET's Sunday-first DayOfWeek onto a Monday-first bit. Sunday (0) gives
            // (0+6)%7 = 6, so 1<<6 = 64, and Monday (1) gives 0, so 1.
            var today = (DaysOfTheWeek)(1 << (((int)DateTime.Now.DayOfWeek + 6) % 7));

            // Today's bit is cleared from All, so whatever the clock says, the current moment lies
            // outside every window.
            service.OnResponse(DownloadHours(DaysOfTheWeek.All & ~today));
            var outside = limiters.TryProcess(1);
            service.OnResponse(DownloadHours(today));
            return new[] { outside, limiters.TryProcess(1) };
        }

        private static ExtensionResponse DownloadHours(DaysOfTheWeek days)
        {
            var response = new DownloadHoursResponse { DownloadTimes = new List<DownloadTime>
                { new DownloadTime { DownloadTimeID = Guid.NewGuid(), StartTimeS = 0, DurationS = 86400, DaysOfWeek = (int)days } } };
            return new ExtensionResponse { Payload = SerializationHelper.Serialize(response) };
        }
    }
}
