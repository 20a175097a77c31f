/*
 * Checks that DesignSelector picks between two designs of one bundle, once by a design condition
 * and once by a weekly schedule window that crosses from Saturday into Sunday. D builds designs
 * that share the instance's bundle, with rising order and the first on-disk file. Condition
 * attaches an equality condition and writes the matching cached value into the player's database
 * before selection runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Player.Core.Services.DesignCondition;
using TorroRen.Playlist;
using TorroRen.Playlist.Interfaces;
using TorroRen.ServiceStack;
using Xunit;
using Design = TorroRen.Playlist.Models.Design;
using DesignCondition = TorroRen.Playlist.Models.DesignCondition;
using DesignScheduleItem = TorroRen.Playlist.Models.DesignScheduleItem;

namespace Tests.Services
{
    [Collection("TorroRen player")]
    public class DesignSelectionTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own bundle and orders
        /// start at 0.
        /// </summary>
        private readonly Guid _bundle = Guid.NewGuid();
        private int _order;

        private readonly Core.Player _player;

        public DesignSelectionTests(Core.Player player)
        {
            _player = player;
        }

        private Design D() => new Design { DesignID = Guid.NewGuid(), BundleID = _bundle, BundleOrder = _order++, URN = Core.Player.OnDisk[0], DurationMs = 5000 };

        /// <summary>
        /// A condition "fetched value equals expected" whose fetched value (cached by the dynamic
        /// content refresh) is "open".
        /// </summary>
        private static void Condition(Design design, string expected)
        {
            // An Equal condition on the expected text, joined with AND.
            var condition = new DesignCondition { DesignConditionID = Guid.NewGuid(), DesignID = design.DesignID, DesignConditionOperatorID = DesignConditionOperator.Equal, Value = expected, IsLogicalOperatorAnd = true };
            design.DesignConditions.Add(condition);
            // The cached row is keyed by the condition's own id, with "open" stored as bytes in
            // the default encoding and time 0.
            using (var dalc = ServiceManager.DatabaseService.CreateDalc())
                dalc.Execute("insert into CoreDynamicContentValue (DynamicContentID, Value, TimeUtc) values (@ID, @Value, 0)", new List<IDbDataParameter>
                {
                    dalc.CreateInParameter("@ID", DbType.Guid, condition.DesignConditionID),
                    dalc.CreateInParameter("@Value", DbType.Binary, Encoding.Default.GetBytes("open"))
                });
        }

        [Fact]
        public void DesignConditionDecidesSelection()
        {
            if (Core.Player.RunThere(_player, this)) return;
            var closed = D();
            var open = D();
            Condition(closed, "closed");
            Condition(open, "open");

            // Only the design expecting "open" matches the cached value, so that instance is
            // chosen.
            Assert.Same(open, new DesignSelector().Select(new IDesign[] { closed, open }));
        }

        [Fact]
        public void ScheduleItemFromSaturdayIntoSundayDecidesSelection()
        {
            if (Core.Player.RunThere(_player, this)) return;
            // The last Saturday 22:00: unless it is Saturday night now, a window from then to an hour
            // from now runs from Saturday into Sunday (and on).
            var now = DateTime.Now;
            // (DayOfWeek + 1) % 7 counts days back to Saturday: Saturday gives 0, Sunday 1 and
            // Wednesday 4. A Saturday before 22:00 would give a future time, so the next line
            // steps back a week.
            var saturday = now.Date.AddDays(-(((int)now.DayOfWeek + 1) % 7)).AddHours(22);
            if (saturday > now) saturday = saturday.AddDays(-7);
            // Minutes since that Saturday 22:00; on Monday at 10:00 this is 2160.
            var minutes = (int)(now - saturday).TotalMinutes;
            DesignScheduleItem Window(int durationMinutes) => new DesignScheduleItem { DayOfTheWeek = (int)DayOfWeek.Saturday, StartTimeInSeconds = 22 * 3600, DurationInMinutes = durationMinutes };

            var ended = D();
            // Taking Monday at 10:00 as an example, the ended window lasts 2158 minutes and closes
            // two minutes ago, while the running one lasts 2220 and closes an hour from now.
            ended.DesignScheduleItems.Add(Window(minutes - 2));
            var running = D();
            running.DesignScheduleItems.Add(Window(minutes + 60));

            Assert.Same(running, new DesignSelector().Select(new IDesign[] { ended, running }));
        }
    }
}
