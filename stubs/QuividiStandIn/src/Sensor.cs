// Stand-in for a Quividi audience sensor (a device the player tells when each design starts and stops); it is not
// part of the player. A websocket server on 127.0.0.1 that accepts the subprotocol "quividicontent", records every
// text message it receives and answers each one with {"status":"<status>"} ("ok" unless told otherwise).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace QuividiStandIn
{
    /// <summary>
    /// Fragmented messages are handled differently from RFC 6455. That standard lets a client split
    /// one message into frames, with the FIN bit marking the last one. This stub reads only the
    /// opcode from the first byte. A fragmented text message is therefore recorded as its first
    /// frame alone (opcode 1), and the continuation frames (opcode 0) are read and dropped.
    /// </summary>
    public class Sensor : IDisposable
    {
        private const string Protocol = "quividicontent";
        private readonly TcpListener _listener;
        private readonly List<string> _messages = new List<string>();
        private readonly string _status;

        /// <summary>Called with each message received.</summary>
        public event Action<string> MessageReceived;

        /// <param name="port">The port to listen on; 0 picks a free one (see Port).</param>
        public Sensor(int port, string status = "ok")
        {
            _status = status;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "Quividi stand-in" }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        /// <summary>The messages received so far, oldest first.</summary>
        public List<string> Messages
        {
            get { lock (_messages) return _messages.ToList(); }
        }

        /// <summary>Waits until at least count messages have arrived; false after the timeout.</summary>
        public bool WaitForMessages(int count, int timeoutMs)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (Messages.Count < count)
            {
                if (DateTime.UtcNow > until)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // stopped
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    if (!Handshake(stream))
                        return;
                    while (true)
                    {
                        int opcode;
                        var payload = ReadFrame(stream, out opcode);
                        if (payload == null || opcode == 8)
                        {
                            WriteFrame(stream, 8, new byte[0]);
                            return;
                        }
                        if (opcode == 9)
                            WriteFrame(stream, 10, payload);
                        else if (opcode == 1)
                        {
                            var message = Encoding.UTF8.GetString(payload);
                            lock (_messages)
                                _messages.Add(message);
                            MessageReceived?.Invoke(message);
                            WriteFrame(stream, 1, Encoding.UTF8.GetBytes("{\"status\":\"" + _status + "\"}"));
                        }
                    }
                }
                catch (IOException)
                {
                    // the player went away
                }
            }
        }

        /// <summary>Answers the HTTP upgrade request (RFC 6455 section 4.2).</summary>
        private static bool Handshake(NetworkStream stream)
        {
            var request = new StringBuilder();
            while (!request.ToString().EndsWith("\r\n\r\n"))
            {
                var b = stream.ReadByte();
                if (b < 0)
                    return false;
                request.Append((char)b);
            }
            var headers = request.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Skip(1)
                .Select(l => l.Split(new[] { ':' }, 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim().ToLowerInvariant(), p => p[1].Trim());
            string key;
            if (!headers.TryGetValue("sec-websocket-key", out key))
                return false;
            string accept;
            using (var sha1 = SHA1.Create())
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            string protocols;
            var protocol = headers.TryGetValue("sec-websocket-protocol", out protocols) &&
                           protocols.Split(',').Any(p => p.Trim() == Protocol) ? "Sec-WebSocket-Protocol: " + Protocol + "\r\n" : "";
            var response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                                                   "Sec-WebSocket-Accept: " + accept + "\r\n" + protocol + "\r\n");
            stream.Write(response, 0, response.Length);
            return true;
        }

        /// <summary>Reads one (masked, unfragmented) client frame; null when the connection ends.</summary>
        private static byte[] ReadFrame(NetworkStream stream, out int opcode)
        {
            opcode = 0;
            var head = ReadExactly(stream, 2);
            if (head == null)
                return null;
            opcode = head[0] & 0x0F;
            var masked = (head[1] & 0x80) != 0;
            long length = head[1] & 0x7F;
            if (length == 126)
                length = ReadExactly(stream, 2).Aggregate(0L, (l, b) => (l << 8) | b);
            else if (length == 127)
                length = ReadExactly(stream, 8).Aggregate(0L, (l, b) => (l << 8) | b);
            var mask = masked ? ReadExactly(stream, 4) : new byte[4];
            var payload = ReadExactly(stream, (int)length);
            if (payload == null)
                return null;
            for (var i = 0; i < payload.Length; i++)
                payload[i] ^= mask[i % 4];
            return payload;
        }

        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            var bytes = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = stream.Read(bytes, read, count - read);
                if (n <= 0)
                    return null;
                read += n;
            }
            return bytes;
        }

        private static void WriteFrame(NetworkStream stream, int opcode, byte[] payload)
        {
            var frame = new List<byte> { (byte)(0x80 | opcode) };
            if (payload.Length < 126)
                frame.Add((byte)payload.Length);
            else
            {
                // RFC 6455 sends payloads of 65536 bytes or more with the 127 marker and an 8-byte
                // length. This stub always writes the 126 form with two length bytes, so it keeps
                // only the low 16 bits of such a length.
                frame.Add(126);
                frame.Add((byte)(payload.Length >> 8));
                frame.Add((byte)payload.Length);
            }
            frame.AddRange(payload);
            stream.Write(frame.ToArray(), 0, frame.Count);
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
