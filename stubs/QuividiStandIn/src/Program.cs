// Stand-in for a Quividi audience sensor (see Sensor.cs): the command-line entry.
// Usage: mono QuividiStandIn.exe [port (8888)] [status (ok)]
// Set the player's "TorroRen.Quividi" configuration Quividi.Address=127.0.0.1 and Quividi.Port=<port> (or a zone's
// quividiAddressOverride/quividiPortOverride attributes); every message is written to the console. Runs until Ctrl-C or SIGTERM.
using System;
using Mono.Unix;
using Mono.Unix.Native;

namespace QuividiStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var sensor = new Sensor(args.Length > 0 ? int.Parse(args[0]) : 8888, args.Length > 1 ? args[1] : "ok");
            sensor.MessageReceived += message =>
                Console.WriteLine("{0:HH:mm:ss} received {1}", DateTime.Now, message.Replace("\r", "").Replace("\n", " "));
            Console.WriteLine("Quividi stand-in on ws://127.0.0.1:{0}/ (subprotocol quividicontent)", sensor.Port);
            UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });
            sensor.Dispose();
            return 0;
        }
    }
}
