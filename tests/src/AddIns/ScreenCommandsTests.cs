using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Elnero.Splash.Player.ScreenCommands;
using Elnero.Splash.Player.ScreenCommands.Enumerations;
using ScreenStandIn;
using TorroRen.Common;
using Xunit;

namespace Tests.AddIns
{
    [Collection("AddIns")]
    public class ScreenCommandsTests
    {
        private readonly Tests.Core.Player _player;

        public ScreenCommandsTests(Tests.Core.Player player)
        {
            _player = player;
        }

        [Fact]
        public void ScreenCommandReachesTheScreenAndAWrongReplyGetsTheCorrectiveCommand()
        {
            Assert.Equal(new[] { "AA0101" }, _player.Run(() => PowerOn("AA0100")));
            Assert.Equal(new[] { "AA0101", "BB02" }, _player.Run(() => PowerOn("AA01FF")));
        }

        /// <summary>Sends the command to the stand-in screen, which answers reply; returns what the screen received.</summary>
        private static string[] PowerOn(string reply)
        {
            // Debian's Mono 6.8 cannot open a pseudo-terminal as a serial port on Linux 5.13 and later: setting DTR/RTS
            // fails with ENOTTY (mono/mono#21203, fixed in Mono 6.12 by ignoring that error). Do the same here: map
            // MonoPosixHelper's set_signal to a call that succeeds.
            mono_dllmap_insert(IntPtr.Zero, "MonoPosixHelper", "set_signal", "libMonoPosixHelper.so", "getpid");
            var port = Path.Combine(Path.GetTempPath(), "ttyScreen" + Guid.NewGuid().ToString("N"));
            using (var screen = new Screen(port, new Dictionary<string, string> { { "AA0101", reply }, { "BB02", "" } }))
            using (var rs232 = new DotNetRS232Port())
            {
                rs232.Initialize(new ScreenRS232CommandConfiguration(Guid.NewGuid(), 9600, port, RS232Parity.None, 8,
                    RS232Handshake.None, RS232NbStopBits.One, false, new List<RS232Command>()));
                // Were the reply not to reach the port, the read timeout would send the corrective command as well.
                rs232.SendCommand(new RS232Command { Name = "power on", HexCommand = "AA0101", ExpectedResponse = "AA0100",
                    CommandIfNotExpectedResponse = "BB02", WriteTimeOut = 200, ReadTimeOut = 3000 });
                screen.WaitFor(reply == "AA0100" ? "AA0101" : "BB02", 2000);
                return screen.Received.ToArray();
            }
        }

        [DllImport("__Internal")]
        private static extern void mono_dllmap_insert(IntPtr assembly, string dll, string func, string tdll, string tfunc);
    }
}
