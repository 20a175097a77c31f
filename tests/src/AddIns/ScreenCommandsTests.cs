using System;
using System.Collections.Generic;
using System.IO;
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
        [Theory]
        [InlineData("AA0100", new[] { "AA0101" })]
        [InlineData("AA01FF", new[] { "AA0101", "BB02" })]
        public void ScreenCommandReachesTheScreenAndAWrongReplyGetsTheCorrectiveCommand(string reply, string[] expected)
        {
            var port = Path.Combine(Path.GetTempPath(), "ttyScreen" + Guid.NewGuid().ToString("N"));
            using (var screen = new Screen(port, new Dictionary<string, string> { { "AA0101", reply }, { "BB02", "" } }))
            using (var rs232 = new DotNetRS232Port())
            {
                rs232.Initialize(new ScreenRS232CommandConfiguration(Guid.NewGuid(), 9600, port, RS232Parity.None, 8,
                    RS232Handshake.None, RS232NbStopBits.One, false, new List<RS232Command>()));

                // Without the reply reaching the port, the read timeout would also send the corrective command.
                rs232.SendCommand(new RS232Command { Name = "power on", HexCommand = "AA0101", ExpectedResponse = "AA0100",
                    CommandIfNotExpectedResponse = "BB02", WriteTimeOut = 200, ReadTimeOut = 3000 });

                screen.WaitFor(expected[expected.Length - 1], 2000);
                Assert.Equal(expected, screen.Received);
            }
        }
    }
}
