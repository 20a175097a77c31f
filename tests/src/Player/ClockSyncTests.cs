using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Elnero.Playback.Client.Shared.Collections;
using Elnero.Playback.Shared.Clock;
using TorroRen.Playlist;
using TorroRen.Playlist.EventArgs;
using TorroRen.Playlist.Interfaces;
using TorroRen.Playlist.Models;
using Xunit;

namespace Tests.Player
{
    /// <summary>
    /// The player's ClockSyncPlaylistRegenerator (in TorroRen.Client.exe, loaded from bin/ as the tests do not
    /// reference the player program) on a fixed clock, with a loop of 10, 20 and 10 s spots (minimum 10 s).
    /// </summary>
    public class ClockSyncTests
    {
        private static readonly DateTime BaseStartPoint = new DateTime(2015, 1, 1);

        [Fact]
        public void RegeneratedSpotsStartOnMultiplesOfTheMinimumSpotLengthAndFollowTheLoop()
        {
            // 7 s into a 40 s loop: the first spot may start 5 s from now at the earliest, so on the 20 s boundary,
            // inside the 20 s spot (10-30 s), which is cut to its last 10 s.
            var now = BaseStartPoint.AddSeconds(40 * 1000 + 7);
            var spots = Regenerate(now, new Loops(10, 20, 10), out _);
            Assert.Equal(new[] { 20, 30, 0, 10, 30 }, spots.Select(s => (int)(s.EstimatedDisplayDateTime - BaseStartPoint).TotalSeconds % 40));
            Assert.Equal(new[] { 10, 10, 10, 20, 10 }, spots.Select(s => s.DurationS));
            Assert.Equal(now.AddSeconds(13), spots[0].EstimatedDisplayDateTime);
            for (var i = 1; i < spots.Count; i++)
                Assert.Equal(spots[i - 1].EstimatedDisplayDateTime.AddSeconds(spots[i - 1].DurationS), spots[i].EstimatedDisplayDateTime);
        }

        [Fact]
        public void ALoopWithNoSpotsBecomesCurrentAndAddsNothing()
        {
            Assert.Empty(Regenerate(BaseStartPoint.AddSeconds(40 * 1000 + 7), new Loops(), out var masterStuff));
            Assert.Empty(((ILoop)masterStuff.GetType().GetField("currentLoop").GetValue(masterStuff)).Spots);
        }

        /// <summary>One regeneration at now, as a zone asks for it; gives the playlist's spots.</summary>
        private static System.Collections.Generic.List<ISpot> Regenerate(DateTime now, Loops loops, out object masterStuff)
        {
            var client = Assembly.LoadFrom(Harness.Find("bin/TorroRen.Client.exe"));
            masterStuff = Activator.CreateInstance(client.GetType("TorroRen.Client.Sync.MasterStuff"));
            var zone = Fake.Of(client.GetType("TorroRen.GUI.Views.IZone"), name =>
                name == "get_TimeCalculationLock" ? new object() : name == "GetNextSpotDisplayTime" ? (object)now : null);
            var regenerator = Activator.CreateInstance(client.GetType("TorroRen.Client.Playlists.ClockSyncPlaylistRegenerator"),
                Fake.Of(typeof(Elnero.Playback.Client.Shared.Logging.ILogger), name => null), loops, zone, new Clock(now), 60, masterStuff, false);
            var playlist = new ThreadSafeList<ISpot>();

            regenerator.GetType().GetMethod("GenerateLoop").Invoke(regenerator, new object[] { new GeneratePlaylistEventArgs(now), playlist });
            return playlist.ToList();
        }

        private class Loops : IPlaylistService
        {
            private readonly int[] _durationsS;

            public Loops(params int[] durationsS) => _durationsS = durationsS;

            public ILoop GenerateLoop(DateTime asOfDateTime, Guid zoneID, Size zoneSize, bool isSlaveZone, bool forceUnrollLoop,
                int? loopIterationNumber, bool isClockSyncEnabled) =>
                new Loop { MinSpotLength = 10, LengthS = 40, Spots = _durationsS.Select(d => (ISpot)new Spot(d, 0)).ToList() };
        }

        private class Clock : IClock
        {
            public Clock(DateTime now) => Now = now;
            public DateTime Now { get; }
            public DateTime Today => Now.Date;
            public DateTime UtcNow => Now.ToUniversalTime();
        }

        /// <summary>An interface whose calls answer by member name (others give their type's default).</summary>
        private class Fake : RealProxy
        {
            private readonly Func<string, object> _answer;

            private Fake(Type type, Func<string, object> answer) : base(type) => _answer = answer;

            public static object Of(Type type, Func<string, object> answer) => new Fake(type, answer).GetTransparentProxy();

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                var type = ((System.Reflection.MethodInfo)call.MethodBase).ReturnType;
                var value = _answer(call.MethodName) ?? (type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null);
                return new ReturnMessage(value, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
