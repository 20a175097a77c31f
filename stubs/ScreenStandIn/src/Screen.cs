// Stand-in for a screen controlled over RS232 (the device the player's screen commands drive); it is not part of the
// player. It starts a Debian `socat` pseudo-terminal pair: the player opens `<port>` as its serial port and the
// screen listens on `<port>.screen`. Bytes are collected until they spell one of the commands it knows; it then
// records the command (as uppercase hex) and writes back that command's reply. Bytes that cannot start a known
// command are recorded as they are and get no reply.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace ScreenStandIn
{
    public class Screen : IDisposable
    {
        private readonly Dictionary<string, string> _replies;
        private readonly List<string> _received = new List<string>();
        private readonly Process _socat;
        private readonly FileStream _input, _output;
        private volatile bool _stopped;

        /// <summary>Called with each command received and the reply written (null when none).</summary>
        public event Action<string, string> CommandReceived;

        /// <param name="port">The path the player opens as its serial port (a link made by socat).</param>
        /// <param name="replies">Known commands and their replies, as hex (an empty reply sends nothing).</param>
        public Screen(string port, IDictionary<string, string> replies)
        {
            _replies = replies.ToDictionary(r => r.Key.ToUpperInvariant(), r => r.Value.ToUpperInvariant());
            var device = port + ".screen";
            _socat = Process.Start(new ProcessStartInfo("socat",
                string.Format("pty,rawer,link={0} pty,rawer,link={1}", port, device)) { UseShellExecute = false });
            for (var i = 0; i < 100 && !(File.Exists(port) && File.Exists(device)); i++)
                Thread.Sleep(50);
            // One stream each way: Mono's FileStream shares one buffer between reads and writes, and on a terminal it
            // would write the bytes it has read back out.
            _input = new FileStream(device, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            _output = new FileStream(device, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            new Thread(Listen) { IsBackground = true, Name = "Screen stand-in" }.Start();
        }

        /// <summary>The commands received so far, oldest first.</summary>
        public List<string> Received
        {
            get { lock (_received) return _received.ToList(); }
        }

        /// <summary>Waits until the command has been received; false after the timeout.</summary>
        public bool WaitFor(string hexCommand, int timeoutMs)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!Received.Contains(hexCommand.ToUpperInvariant()))
            {
                if (DateTime.UtcNow > until)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        private void Listen()
        {
            var pending = "";
            var buffer = new byte[256];
            try
            {
                while (!_stopped)
                {
                    var read = _input.Read(buffer, 0, buffer.Length);
                    if (read <= 0)
                        break;
                    pending += BitConverter.ToString(buffer, 0, read).Replace("-", "");
                    while (pending.Length > 0)
                    {
                        var known = _replies.Keys.FirstOrDefault(c => pending.StartsWith(c));
                        if (known == null && _replies.Keys.Any(c => c.StartsWith(pending)))
                            break; // the start of a known command: wait for the rest
                        var command = known ?? pending;
                        pending = pending.Substring(command.Length);
                        string reply = null;
                        if (known != null && _replies[known].Length > 0)
                            reply = _replies[known];
                        lock (_received)
                            _received.Add(command);
                        if (reply != null)
                        {
                            var bytes = Enumerable.Range(0, reply.Length / 2).Select(i => Convert.ToByte(reply.Substring(i * 2, 2), 16)).ToArray();
                            _output.Write(bytes, 0, bytes.Length);
                            _output.Flush();
                        }
                        CommandReceived?.Invoke(command, reply);
                    }
                }
            }
            catch (Exception) when (_stopped)
            {
            }
        }

        public void Dispose()
        {
            _stopped = true;
            try
            {
                if (!_socat.HasExited)
                    _socat.Kill();
                _socat.WaitForExit(2000);
            }
            catch (InvalidOperationException)
            {
            }
            _input.Dispose();
            _output.Dispose();
        }
    }
}
