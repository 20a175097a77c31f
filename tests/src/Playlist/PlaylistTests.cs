/*
 * Round-trips playlist responses through the process-wide playlist service and checks what the
 * player reads back, then checks which designs of a bundle a design selector will play. The
 * Playlist helper builds a response for one zone. Save hands that response to the service's
 * response handler. Reading goes through a new PlaylistManager and the service's own lookups. Each
 * fact returns at once when Core.Player.RunThere reports true, and the class joins the player
 * collection that the other player tests share.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Elnero.Playback.Client.Shared.Enumerations;
using Elnero.Playback.LoopGenerator.Enumerations;
using TorroRen.Playlist;
using TorroRen.Playlist.Interfaces;
using TorroRen.ServiceStack;
using Xunit;
using Msg = TorroRen.Common;
using Design = TorroRen.Playlist.Models.Design;
using DesignScheduleItem = TorroRen.Playlist.Models.DesignScheduleItem;

namespace Tests.Playlist
{
    [Collection("TorroRen player")]
    public class PlaylistTests
    {
        /// <summary>
        /// Captured once, so the loop window built in Playlist and the times passed to GetNextLoops
        /// all come from the same instant.
        /// </summary>
        private static readonly DateTime Now = DateTime.Now;

        private readonly Core.Player _player;

        public PlaylistTests(Core.Player player)
        {
            _player = player;
        }

        /// <summary>
        /// Fetched from ServiceManager on every access; saves made by Save and the lookups in the
        /// facts all reach this one service.
        /// </summary>
        private static PlaylistService Service => ServiceManager.PlaylistService;

        /// <summary>
        /// A playlist for one zone whose loop runs from an hour ago to an hour from now: one spot per
        /// (saturation, designs) pair, each spot 5 s, each bundle of designs on disk; and 5 s left
        /// for each filler, a design of its own content category.
        /// </summary>
        private static Msg.PlaylistResponse Playlist(Guid zone, int fillers, params (float saturation, int designs)[] spots)
        {
            // The loop length counts five seconds per spot and per filler: one spot and no fillers
            // gives 5, which SavedPlaylistLoadsBack asserts. Start and End are Unix seconds one
            // hour either side of Now, so lookups at Now fall inside the loop.
            var loop = new Msg.ZoneLoop
            {
                ZoneLoopID = Guid.NewGuid(), ZoneID = zone, LengthS = 5 * (spots.Length + fillers),
                Start = new DateTimeOffset(Now.AddHours(-1)).ToUnixTimeSeconds(), End = new DateTimeOffset(Now.AddHours(1)).ToUnixTimeSeconds()
            };
            var response = new Msg.PlaylistResponse
            {
                ZoneLoops = new List<Msg.ZoneLoop> { loop }, ZoneLoopSpots = new List<Msg.ZoneLoopSpot>(), Designs = new List<Msg.Design>(),
                DesignEvents = new List<Msg.DesignEvent>(), DesignContentCategories = new List<Msg.DesignContentCategory>(), ChannelSubLoops = new List<Msg.ChannelSubLoop>()
            };
            for (var i = 0; i < spots.Length; i++)
            {
                // Each spot gets a fresh bundle, and only its own designs carry that bundle id, so
                // a spot's bundle holds exactly the designs added in the inner loop.
                var bundle = Guid.NewGuid();
                response.ZoneLoopSpots.Add(new Msg.ZoneLoopSpot
                {
                    ZoneLoopSpotID = Guid.NewGuid(), ZoneLoopID = loop.ZoneLoopID, BookingID = Guid.NewGuid(), BundleID = bundle, LengthS = 5,
                    Order = i, Saturation = spots[i].saturation, Start = loop.Start, End = loop.End
                });
                // Design d uses OnDisk[d] for both its URN and its checksum, so a spot cannot ask
                // for more designs than OnDisk holds. BundleOrder follows d, which fixes the order
                // in which the bundle is read back.
                for (var d = 0; d < spots[i].designs; d++)
                    response.Designs.Add(new Msg.Design
                    {
                        DesignID = Guid.NewGuid(), BundleID = bundle, BundleOrder = d, URN = Core.Player.OnDisk[d], Checksum = Core.Player.Checksum(Core.Player.OnDisk[d]), DurationMs = 5000, ContentTypeID = ContentType.Advertising
                    });
            }
            // Fillers index OnDisk the same way. Each has a bundle of its own with no spot
            // pointing at it, plus one new content category.
            for (var f = 0; f < fillers; f++)
            {
                var filler = new Msg.Design { DesignID = Guid.NewGuid(), BundleID = Guid.NewGuid(), URN = Core.Player.OnDisk[f], Checksum = Core.Player.Checksum(Core.Player.OnDisk[f]), DurationMs = 5000, ContentTypeID = ContentType.Filler };
                response.Designs.Add(filler);
                response.DesignContentCategories.Add(new Msg.DesignContentCategory { DesignContentCategoryID = Guid.NewGuid(), DesignID = filler.DesignID, ContentCategoryID = Guid.NewGuid() });
            }
            return response;
        }

        /// <summary>
        /// Feeds the response in through IRequestResponseService.OnResponse, the same path a server
        /// reply takes.
        /// </summary>
        private static void Save(Msg.PlaylistResponse response) => ((IRequestResponseService)Service).OnResponse(response);

        [Fact]
        public void SavedPlaylistLoadsBack()
        {
            if (Core.Player.RunThere(_player, this)) return;
            var zone = Guid.NewGuid();
            // One spot with saturation 2 and two designs, and no fillers, so the loop length is 5.
            var response = Playlist(zone, 0, (2f, 2));
            var spot = response.ZoneLoopSpots[0];
            // Stored as a comma-joined string; the check after loading joins the loaded list with
            // commas to compare.
            spot.SeparationCategoryIDs = Guid.NewGuid() + "," + Guid.NewGuid();
            spot.FollowedByBookingID = Guid.NewGuid();
            var first = response.Designs[0];
            first.ValidUntilUtc = new DateTime(2040, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            response.DesignEvents.Add(new Msg.DesignEvent { DesignEventID = Guid.NewGuid(), DesignID = first.DesignID, TriggerCode = "DesignStartPlaying", ActionCode = "HttpRequestGet", Params = "http://127.0.0.1/p" });
            response.DesignContentCategories.Add(new Msg.DesignContentCategory { DesignContentCategoryID = Guid.NewGuid(), DesignID = first.DesignID, ContentCategoryID = Guid.NewGuid() });
            response.ChannelSubLoops.Add(new Msg.ChannelSubLoop { ZoneLoopID = response.ZoneLoops[0].ZoneLoopID, ChannelID = Guid.NewGuid(), ChannelOrder = 0, ChannelDuration = 30000 });
            Save(response);

            // Empty size and Now as both times; Item1 holds the loops, and Single also asserts
            // there is only one.
            var zoneLoop = new PlaylistManager().GetNextLoops(zone, Size.Empty, Now, Now).Item1.Single();
            Assert.Equal(5, zoneLoop.LengthS);
            Assert.Equal(30000, zoneLoop.ChannelSubLoops.Single().ChannelDuration);
            var loaded = zoneLoop.ZoneLoopSpots.Single();
            // Four fields compared in one assertion as object arrays; the 0 is the Order of the
            // only spot.
            Assert.Equal(new object[] { spot.BookingID, spot.FollowedByBookingID, 2f, 0 }, new object[] { loaded.BookingID, loaded.FollowedByBookingID, loaded.Saturation, loaded.Order });
            Assert.Equal(spot.SeparationCategoryIDs, string.Join(",", loaded.SeparationCategoryIDs));

            // Design ids must come back in the same order they were added, which is BundleOrder 0
            // then 1.
            var designs = loaded.Bundle.ToList();
            Assert.Equal(response.Designs.Select(d => d.DesignID), designs.Select(d => d.DesignID));
            Assert.Equal(first.URN, designs[0].URN);
            Assert.Equal(first.ValidUntilUtc, designs[0].ValidUntilUtc);
            // The stored trigger code string is read back as the matching ExecutionProgress value.
            Assert.Equal(ExecutionProgress.DesignStartPlaying, designs[0].DesignEvents.Single().ExecutionProgress);
            Assert.Equal("http://127.0.0.1/p", designs[0].DesignEvents.Single().Params);
            Assert.Equal(response.DesignContentCategories[0].ContentCategoryID, designs[0].DesignContentCategories.Single().ContentCategoryID);

            // The next playlist replaces this one.
            Save(Playlist(Guid.NewGuid(), 0));
            // Neither the old bundle's spot nor the old zone's loop can be found once the empty
            // playlist for another zone is saved.
            Assert.Null(Service.GetSpot(5, spot.BundleID, Size.Empty));
            Assert.Null(Service.GetActiveZoneLoop(zone, Now));
        }

        [Fact]
        public void SelectorSkipsInvalidMissingAndOutOfScheduleDesigns()
        {
            if (Core.Player.RunThere(_player, this)) return;
            var bundle = Guid.NewGuid();
            var order = 0;
            // The local function bumps the captured order on each call, so the six designs get
            // BundleOrder 0 to 5 in creation order.
            Design D(string urn = "autogenerated1.png") => new Design { DesignID = Guid.NewGuid(), BundleID = bundle, BundleOrder = order++, URN = urn, DurationMs = 5000 };
            // The first five designs each fail for one reason: expired, not yet valid, marked
            // DoNotPlay, a file that is not on disk, and a schedule window that opens an hour from
            // now on today's weekday.
            var expired = D(); expired.ValidUntilUtc = DateTime.UtcNow.AddMinutes(-1);
            var notYet = D(); notYet.ValidFromUtc = DateTime.UtcNow.AddMinutes(1);
            var doNotPlay = D(); doNotPlay.DoNotPlay = true;
            var notOnDisk = D("missing.png");
            var later = D();
            later.DesignScheduleItems.Add(new DesignScheduleItem { DayOfTheWeek = (int)Now.DayOfWeek, StartTimeInSeconds = (int)Now.TimeOfDay.TotalSeconds + 3600, DurationInMinutes = 60 });
            // The only design that is valid now and on disk, with no schedule; its validity window
            // reaches a minute either side of now.
            var playable = D("autogenerated2.png"); playable.ValidFromUtc = DateTime.UtcNow.AddMinutes(-1); playable.ValidUntilUtc = DateTime.UtcNow.AddMinutes(1);
            var bundleDesigns = new List<IDesign> { expired, notYet, doNotPlay, notOnDisk, later, playable };

            var selector = Service.GetDesignSelector(Guid.NewGuid());
            // Same checks that the selector returns the instance it was given. Take(5) drops the
            // playable design, so nothing is left to select and the result is null.
            Assert.Same(playable, selector.Select(bundleDesigns));
            Assert.Null(selector.Select(bundleDesigns.Take(5)));
        }
    }
}
