/*
 * Checks that OperatingTimesService decides whether a face is operational from the operating times
 * it last received. A whole-day window on today's day flag makes the face operational. The same
 * window on every other day does not. An empty list leaves it operational. The test runs inside
 * the shared player through RunThere.
 */
using System;
using System.Linq;
using Player.Core.Services.OperatingHours;
using TorroRen.Common;
using TorroRen.ServiceStack;
using Xunit;

namespace Tests.Services
{
    [Collection("TorroRen player")]
    public class OperatingHoursTests
    {
        private readonly Core.Player _player;

        public OperatingHoursTests(Core.Player player)
        {
            _player = player;
        }

        [Fact]
        public void OperatingHoursDecideIsOperational()
        {
            // When RunThere reports true, the body has been handed to the player, so this copy
            // returns without asserting.
            if (Core.Player.RunThere(_player, this)) return;
            var service = ServiceManager.Get<OperatingTimesService>();
            var face = Guid.NewGuid();
            // DaysOfTheWeek flags: Monday = 1 ... Saturday = 32, Sunday = 64.
            var today = 1 << (((int)DateTime.Now.DayOfWeek + 6) % 7);
            void Save(params int[] days) => service.OnResponse(new OperatingHoursResponse
            {
                OperatingTimes = days.Select(d => new OperatingTime { OperatingTimeID = Guid.NewGuid(), FaceID = face, StartTimeS = 0, DurationS = 86400, DaysOfWeek = d }).ToList()
            });

            Save(today);
            Assert.True(service.IsOperational(face));
            // 127 sets all seven day flags, so clearing today's bit leaves the six other days.
            Save(127 & ~today);
            Assert.False(service.IsOperational(face));
            Save();
            Assert.True(service.IsOperational(face));
        }
    }
}
