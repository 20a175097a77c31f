/*
 * Runs the loop generator over hand-built loops of 5 s spots and checks the list it returns. The
 * tests cover saturation play counts, chained followed-by spots, take-overs, category separation,
 * deterministic runs, UTC validity windows and channel sub-loops. The Factory stub turns the
 * generator's arguments into plain Spot objects, and NoLog drops messages. D makes an available
 * 5000 ms design and S wraps one design into a booked 5 s spot. Run sets the loop length to the
 * spots' summed durations plus extraS, so only the extra seconds are left for fillers or bonus
 * plays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elnero.Playback.LoopGenerator.Enumerations;
using Elnero.Playback.LoopGenerator.Interfaces;
using Elnero.Playback.LoopGenerator.Models;
using Xunit;
using Gen = Elnero.Playback.LoopGenerator.LoopGenerator;

namespace Tests.LoopGenerator
{
    public class LoopGeneratorTests
    {
        class Factory : ISpotFactory
        {
            /// <summary>
            /// Copies every argument into the Spot, so tests can read back what the generator asked
            /// for, such as ChannelOrder or ChannelID.
            /// </summary>
            public Spot Create(int durationS, IEnumerable<Design> bundle, Guid? bookingID, float saturation, Guid? followedByBookingID, Guid? channelID, int channelOrder, int channelDuration, bool isBumpableByProgrammatic, IList<Guid> separationCategoryIDs)
                => new Spot { DurationS = durationS, Bundle = bundle, BookingID = bookingID, Saturation = saturation, FollowedByBookingID = followedByBookingID, ChannelID = channelID, ChannelOrder = channelOrder, ChannelDuration = channelDuration, IsBumpableByProgrammatic = isBumpableByProgrammatic, SeparationCategoryIDs = separationCategoryIDs };
            /// <summary>
            /// Every test passes an empty emergency list; reaching this throws and fails the test.
            /// </summary>
            public Spot CreateEmergencySpot(EmergencyMessage emergency, int durationS, IEnumerable<Design> bundle, Guid? channelID, int channelOrder, int channelDuration, bool isBumpableByProgrammatic, IList<Guid> separationCategoryIDs) => throw new NotSupportedException();
            /// <summary>
            /// Take-over spots keep only duration and bundle; the take-over test reads nothing else
            /// from them.
            /// </summary>
            public Spot CreateTakeOverSpot(TakeOverMessage takeOverMessage, int durationS, IEnumerable<Design> bundle, Guid? channelID, int channelOrder, int channelDuration, bool isBumpableByProgrammatic, IList<Guid> separationCategoryIDs)
                => new Spot { DurationS = durationS, Bundle = bundle };
        }

        class NoLog : ILogger { public void Info(string message) { } }

        /// <summary>
        /// A design without a category gets an empty list rather than null; contentType defaults to
        /// advertising.
        /// </summary>
        static Design D(Guid? category = null, Guid? contentType = null) => new Design
        {
            DesignID = Guid.NewGuid(), BundleID = Guid.NewGuid(), DurationMs = 5000, IsAvailable = true,
            ContentTypeID = contentType ?? ContentType.Advertising,
            DesignContentCategories = category.HasValue ? new List<Guid> { category.Value } : new List<Guid>()
        };

        static Spot S(Design d, float saturation = 1, int order = 0) => new Spot
        {
            Bundle = new List<Design> { d }, BookingID = Guid.NewGuid(), DurationS = 5, Saturation = saturation, ChannelOrder = order
        };

        /// <summary>
        /// Example: three 5 s spots and extraS 20 give LengthS 15 + 20 = 35.
        /// </summary>
        static List<Spot> Run(Gen gen, List<Spot> spots, List<Design> fillers = null, int extraS = 0, List<ChannelSubLoop> channels = null)
            => gen.GenerateLoop(DateTime.Now, false, new Loop { LengthS = spots.Sum(x => x.DurationS) + extraS, Spots = spots, ChannelSubLoops = channels },
                                new List<EmergencyMessage>(), new List<TakeOverMessage>(), fillers ?? new List<Design>(), new List<Design>(), new Factory());

        [Fact]
        public void SaturationDecidesHowOftenASpotPlays()
        {
            var gen = new Gen(0, new NoLog());
            var twice = S(D()); twice.Saturation = 2;
            var once = S(D());
            var half = S(D(), 0.5f);
            var spots = new List<Spot> { twice, once, half };
            // Both runs use the same generator and the same spot objects, so the expected counts
            // are totals over two loops: 2 × 2 = 4, 2 × 1 = 2, and 1 for the 0.5 spot, which plays
            // in only one of the two.
            var loops = Run(gen, spots).Concat(Run(gen, spots)).ToList();
            Assert.Equal(4, loops.Count(x => x.BookingID == twice.BookingID));
            Assert.Equal(2, loops.Count(x => x.BookingID == once.BookingID));
            Assert.Equal(1, loops.Count(x => x.BookingID == half.BookingID));
        }

        [Fact]
        public void BookedSpotWithoutSaturationPlaysOncePerLoop()
        {
            // Saturation 0 is the unset case; the booked spot is still expected exactly once.
            var unset = S(D(), 0);
            Assert.Equal(1, Run(new Gen(0, new NoLog()), new List<Spot> { S(D()), unset }).Count(x => x.BookingID == unset.BookingID));
        }

        [Fact]
        public void TakeOverThatOverridesTheLoopDoesNotJoinIt()
        {
            // Both take-overs are active now, from a minute ago to a minute ahead, with one 5 s
            // design each; they differ only in IsOverrideLoop.
            TakeOverMessage TakeOver(bool overridesLoop) => new TakeOverMessage
            {
                TakeOverID = Guid.NewGuid(), IsOverrideLoop = overridesLoop, StartUTC = DateTime.UtcNow.AddMinutes(-1),
                EndUTC = DateTime.UtcNow.AddMinutes(1), SpotLength = 5, Designs = new List<Design> { D() }
            };
            TakeOverMessage joining = TakeOver(false), overriding = TakeOver(true);
            // Designs are gathered from every returned spot's bundle, so the check finds take-over
            // designs whatever spot they were placed in.
            var designs = new Gen(0, new NoLog()).GenerateLoop(DateTime.Now, false, new Loop { LengthS = 5, Spots = new List<Spot> { S(D()) } },
                new List<EmergencyMessage>(), new List<TakeOverMessage> { joining, overriding }, new List<Design>(), new List<Design>(), new Factory())
                .SelectMany(x => x.Bundle).ToList();
            Assert.Contains(joining.Designs.Single(), designs);
            Assert.DoesNotContain(overriding.Designs.Single(), designs);
        }

        [Fact]
        public void FollowedBySpotPlaysRightAfterItsHead()
        {
            var tail = S(D());
            var head = S(D()); head.FollowedByBookingID = tail.BookingID;
            var loop = Run(new Gen(0, new NoLog()), new List<Spot> { tail, S(D()), S(D()), head, S(D()) });
            // Five booked 5 s spots with no extra seconds leave no room for fillers, so exactly
            // these five are expected.
            Assert.Equal(5, loop.Count);
            // Assert.Same requires the very tail object right after the head, not merely an equal
            // spot.
            Assert.Same(tail, loop[loop.IndexOf(head) + 1]);
        }

        [Fact]
        public void BonusPlaysEndWhenOnlyAChainHeadWouldStillFit()
        {
            var tail = S(D());
            var head = S(D()); head.FollowedByBookingID = tail.BookingID;
            // The two spots fill 10 of 17 s; the 7 s left fit one more 5 s spot but not a 10 s
            // head-and-tail pair.
            var loop = new Loop { LengthS = 17, Spots = new List<Spot> { head, tail }, BookedContentBonusPlaysMaxPercentage = 100, BookedContentBonusPlaysMaxRepetition = 1 };
            // Generation runs on a task so that a generator that keeps looping fails the 10 s wait
            // instead of hanging the test run.
            var generation = System.Threading.Tasks.Task.Run(() => new Gen(0, new NoLog()).GenerateLoop(DateTime.Now, false, loop, new List<EmergencyMessage>(),
                new List<TakeOverMessage>(), new List<Design> { D(null, ContentType.Filler) }, new List<Design>(), new Factory()));
            Assert.True(generation.Wait(10000));
            Assert.Contains(tail, generation.Result);
        }

        [Fact]
        public void AdsOfTheSameCategoryAreSeparated()
        {
            Guid x = Guid.NewGuid(), y = Guid.NewGuid();
            // Two ads of each of two categories stay apart only as x, y, x, y or y, x, y, x, which
            // the pairwise check below enforces.
            var loop = Run(new Gen(0, new NoLog()), new List<Spot> { S(D(x)), S(D(x)), S(D(y)), S(D(y)) });
            Assert.Equal(4, loop.Count);
            for (var i = 0; i + 1 < loop.Count; i++)
                Assert.NotEqual(loop[i].ContentCategories.Single(), loop[i + 1].ContentCategories.Single());
        }

        [Fact]
        public void DeterministicModeGivesTheSameLoopTwice()
        {
            // LengthS is the two spots' 10 s plus 20, so 30 s; the first spot's saturation 2 takes
            // 15 s of it, leaving 15 s for three 5 s fillers, six spots in all.
            var booked = new List<Spot> { S(D()), S(D()) }; booked[0].Saturation = 2;
            var fillers = Enumerable.Range(0, 4).Select(_ => D(Guid.NewGuid(), ContentType.Filler)).ToList();
            List<Guid> Ids()
            {
                var gen = new Gen(0, new NoLog());
                gen.EnableDeterministicMode();
                // Each run gets fresh Spot copies with the same BookingIDs and bundles, so both
                // generations start from equal input.
                var spots = booked.Select(s => new Spot { Bundle = s.Bundle.ToList(), BookingID = s.BookingID, DurationS = 5, Saturation = s.Saturation }).ToList();
                return Run(gen, spots, fillers.ToList(), 20).Select(s => s.Bundle.First().DesignID).ToList();
            }
            var first = Ids();
            Assert.Equal(6, first.Count);
            Assert.Equal(first, Ids());
        }

        [Fact]
        public void SpotOfUnknownContentTypeDoesNotThrow()
        {
            // A random content-type GUID matches no known type; saturation 2 must still give two
            // plays.
            var odd = S(D(null, Guid.NewGuid()), 2);
            var loop = Run(new Gen(0, new NoLog()), new List<Spot> { odd, S(D()), S(D()) });
            Assert.Equal(2, loop.Count(x => x.BookingID == odd.BookingID));
        }

        [Fact]
        public void DesignValidNowInUtcPlaysWhateverTheLocalZone()
        {
            // The validity window is set in UTC around now, so the design is valid whatever the
            // machine's local offset.
            var d = D(); d.ValidFromUtc = DateTime.UtcNow.AddMinutes(-5); d.ValidUntilUtc = DateTime.UtcNow.AddMinutes(5);
            Assert.Single(Run(new Gen(0, new NoLog()), new List<Spot> { S(d) }));
        }

        [Fact]
        public void ChainHeadKeepsItsSeparationCategories()
        {
            Guid x = Guid.NewGuid(), y = Guid.NewGuid();
            var tail = S(D(y));
            // The head's own design has no category, and its separation categories are set to x;
            // after generation its ContentCategories must be exactly x, without the tail's y.
            var head = S(D()); head.FollowedByBookingID = tail.BookingID; head.SeparationCategoryIDs = new List<Guid> { x };
            Run(new Gen(0, new NoLog()), new List<Spot> { head, tail, S(D()), S(D()) });
            Assert.Equal(new[] { x }, head.ContentCategories);
        }

        [Fact]
        public void ChannelSplitInSubLoopsPlaysEachPartOnceInOrder()
        {
            Guid a = Guid.NewGuid(), b = Guid.NewGuid();
            // Channel a has sub-loops at orders 0 and 2, with b at order 1 between them.
            var channels = new List<ChannelSubLoop> { new ChannelSubLoop(10, 0, a), new ChannelSubLoop(10, 1, b), new ChannelSubLoop(10, 2, a) };
            var spots = new List<Spot> { S(D(), 1, 0), S(D(), 1, 0), S(D(), 1, 2), S(D(), 1, 2), S(D(), 1, 1), S(D(), 1, 1) };
            var loop = Run(new Gen(0, new NoLog()), spots, channels: channels);
            // The expected order follows ChannelOrder, not the input order 0, 0, 2, 2, 1, 1, and
            // the distinct-ID check shows each spot played once.
            Assert.Equal(new[] { 0, 0, 1, 1, 2, 2 }, loop.Select(s => s.ChannelOrder));
            Assert.Equal(6, loop.Select(s => s.BookingID).Distinct().Count());
        }
    }
}
