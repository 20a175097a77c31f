// Stand-in for a screen controlled over RS232 (see Screen.cs): the command-line entry.
// Usage: mono ScreenStandIn.exe <port path, e.g. /tmp/ttyScreen> [COMMAND=REPLY ...]   (hex, e.g. AA0101=AA0100)
// Point the screen's serial port at <port path> in the CMS configuration; every command and reply is written to the
// console. Runs until Ctrl-C or SIGTERM. With Debian's Mono 6.8 the player opens the pty only with mono-pty.config as its
// ~/.mono/config (see that file).
using System;
using System.Linq;
using Mono.Unix;
using Mono.Unix.Native;

namespace ScreenStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: ScreenStandIn.exe <port path> [COMMAND=REPLY ...]");
                return 1;
            }
            var replies = args.Skip(1).Select(a => a.Split('=')).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
            var screen = new Screen(args[0], replies);
            screen.CommandReceived += (command, reply) =>
                Console.WriteLine("{0:HH:mm:ss} received {1}, answered {2}", DateTime.Now, command, reply ?? "nothing");
            Console.WriteLine("Screen stand-in: serial port {0}, {1} known command(s)", args[0], replies.Count);
            UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });
            screen.Dispose();
            return 0;
        }
    }
}
