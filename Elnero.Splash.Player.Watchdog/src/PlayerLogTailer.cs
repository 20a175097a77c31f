/*
 * Polls the player log every half second, reads only the bytes added since the last poll, and
 * publishes each complete non-empty line. The byte position is the only state carried between
 * polls. It is reset to zero when the file shrinks and moves forward only past the last newline,
 * so a partial line is reread later. Each line is split into timestamp and text before publishing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Elnero.Splash.Player.Watchdog.Events;

namespace Elnero.Splash.Player.Watchdog
{
    /// <summary>
    /// Follows the player's log file (player.log in its log directory, one line per entry:
    /// "2026-01-01 10:00:00,000 INFO Full.Type.Name - message") and publishes every new line as
    /// PlayerLogLineLogged. Lines already in the file when the watchdog starts are not published.
    /// </summary>
    public class PlayerLogTailer
    {
        public const string LogFileName = "player.log";
        private const string TimestampFormat = "yyyy-MM-dd HH:mm:ss,fff";
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

        private readonly string _path;
        private long _position;

        public PlayerLogTailer(string logDirectory)
        {
            _path = Path.Combine(logDirectory, LogFileName);
            // With no file yet, reading starts at 0, so everything the file later holds is
            // published.
            _position = File.Exists(_path) ? new FileInfo(_path).Length : 0;
        }

        /// <summary>
        /// Never returns. An IOException from a poll is printed and polling goes on after the
        /// pause; any other exception ends the loop.
        /// </summary>
        public void Run()
        {
            while (true)
            {
                try
                {
                    Poll();
                }
                catch (IOException ex)
                {
                    Console.WriteLine(ex);
                }
                Thread.Sleep(PollInterval);
            }
        }

        private void Poll()
        {
            if (File.Exists(_path) == false)
            {
                return;
            }

            // Sharing ReadWrite and Delete lets the player keep writing to the file, or replace or
            // delete it, while it is open here.
            using (var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // A file shorter than what was read has rolled over (truncated or written anew).
                if (stream.Length < _position)
                {
                    _position = 0;
                }

                if (stream.Length == _position)
                {
                    return;
                }

                stream.Seek(_position, SeekOrigin.Begin);
                var bytes = new byte[stream.Length - _position];
                var read = 0;
                while (read < bytes.Length)
                {
                    var count = stream.Read(bytes, read, bytes.Length - read);
                    // Stops early if the stream yields fewer bytes than Length reported; only the
                    // bytes actually read are scanned.
                    if (count == 0)
                    {
                        break;
                    }
                    read += count;
                }

                // Only whole lines are taken; a line still being written is read on the next poll.
                var end = read > 0 ? Array.LastIndexOf(bytes, (byte)'\n', read - 1) : -1;
                if (end < 0)
                {
                    return;
                }
                // Example: from position 100, reading "a\nb\npar" (8 bytes) finds the last newline
                // at index 3, so position becomes 104, "a" and "b" are published, and "par" waits.
                // Cutting at a newline byte never splits a multi-byte UTF-8 character.
                _position += end + 1;

                // The final newline is left out of the decoded text, so Split gives no trailing
                // empty entry; blank lines and the CR of CRLF endings are dropped below.
                foreach (var rawLine in Encoding.UTF8.GetString(bytes, 0, end).Split('\n'))
                {
                    var line = rawLine.TrimEnd('\r');
                    if (line.Length > 0)
                    {
                        EventAggregator.GetEvent<PlayerLogLineLogged>().Publish(ToPayload(line));
                    }
                }
            }
        }

        /// <summary>
        /// The line must be longer than the 23-character timestamp. "2026-01-01 10:00:00,000 INFO X
        /// - m" gives a local Timestamp of 10:00:00.000 and the Line "INFO X - m". A line without a
        /// leading timestamp gets the current time and is kept whole.
        /// </summary>
        private static PlayerLogLineLogged.Payload ToPayload(string rawLine)
        {
            DateTime timestamp;
            if (rawLine.Length > TimestampFormat.Length
                && DateTime.TryParseExact(rawLine.Substring(0, TimestampFormat.Length), TimestampFormat,
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out timestamp))
            {
                return new PlayerLogLineLogged.Payload
                {
                    Timestamp = timestamp,
                    Line = rawLine.Substring(TimestampFormat.Length).TrimStart(),
                    RawLine = rawLine
                };
            }

            return new PlayerLogLineLogged.Payload
            {
                Timestamp = DateTime.Now,
                Line = rawLine,
                RawLine = rawLine
            };
        }
    }
}
