/*
 * Hands out named loggers that all funnel into Write. Write builds one line from a timestamp, the
 * level, the logger name and the message, and appends the exception flattened onto that line. It
 * prints the line to the console and, when LogFileDirectory is set, appends it to player.log
 * there, all under one lock. The directory is read on every write, so setting or clearing it
 * affects the next entry. IO and access errors on the file are swallowed, so a missing or
 * read-only directory does not stop the caller.
 */
using System;
using System.Globalization;
using System.IO;

namespace Elnero.Playback.Client.Shared.Logging {
    /// <summary>
    /// Gives loggers that write each entry as one line, to the console and, once LogFileDirectory
    /// is set, to player.log in that directory:
    /// "2026-01-01 10:00:00,000 INFO TorroRen.Network.NetworkService - message".
    /// </summary>
    public static class LogManager {
        public const string LogFileName = "player.log";
        /// <summary>
        /// One lock for console and file, so lines from different threads never interleave and
        /// appends to player.log never overlap.
        /// </summary>
        private static readonly object writeMutex = new object();

        /// <summary>
        /// Null or empty turns file output off; console output continues either way.
        /// </summary>
        public static string LogFileDirectory { get; set; }

        public static ILogger GetLogger(Type type) {
            // A null type gives an empty name, so the line reads "... INFO  - message".
            return new Logger(type == null ? string.Empty : type.FullName);
        }

        internal static void Write(string level, string name, object message, Exception exception) {
            // Local time via DateTime.Now, with a comma before the milliseconds; a null message
            // prints as empty.
            var line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss,fff} {1} {2} - {3}",
                                     DateTime.Now, level, name, message);
            if (exception != null) {
                // CRLF is replaced first, then any remaining LF, so a multi-line stack trace stays
                // on the entry's single line.
                line += " " + exception.ToString().Replace(Environment.NewLine, " ").Replace('\n', ' ');
            }

            lock (writeMutex) {
                Console.WriteLine(line);
                // Read once into a local, so the emptiness check and the path use the same value
                // even if another thread changes the property.
                var directory = LogFileDirectory;
                if (string.IsNullOrEmpty(directory)) {
                    return;
                }

                try {
                    // Creates missing parents too and does nothing when the directory exists, so
                    // the file can be appended after the directory was removed.
                    Directory.CreateDirectory(directory);
                    File.AppendAllText(Path.Combine(directory, LogFileName), line + Environment.NewLine);
                } catch (IOException) {
                } catch (UnauthorizedAccessException) {
                }
            }
        }

        // A format that can't be applied to its arguments is written as it is.
        private static string Format(string format, object[] args) {
            try {
                // Uses the current culture for the arguments, unlike the invariant-culture
                // timestamp in Write.
                return string.Format(format, args);
            } catch (FormatException) {
                return format;
            }
        }

        /// <summary>
        /// Holds only its name; each method passes its level text to Write, so loggers are cheap
        /// and share the one lock.
        /// </summary>
        private class Logger : ILogger {
            private readonly string name;

            public Logger(string name) {
                this.name = name;
            }

            public void Debug(object message) { Write("DEBUG", name, message, null); }
            public void Debug(object message, Exception exception) { Write("DEBUG", name, message, exception); }
            /// <summary>
            /// Only the *Format methods pass through Format; a plain message containing braces is
            /// written unchanged.
            /// </summary>
            public void DebugFormat(string format, params object[] args) { Write("DEBUG", name, Format(format, args), null); }
            public void Info(object message) { Write("INFO", name, message, null); }
            public void Info(object message, Exception exception) { Write("INFO", name, message, exception); }
            public void InfoFormat(string format, params object[] args) { Write("INFO", name, Format(format, args), null); }
            public void Warn(object message) { Write("WARN", name, message, null); }
            public void Warn(object message, Exception exception) { Write("WARN", name, message, exception); }
            public void WarnFormat(string format, params object[] args) { Write("WARN", name, Format(format, args), null); }
            public void Error(object message) { Write("ERROR", name, message, null); }
            public void Error(object message, Exception exception) { Write("ERROR", name, message, exception); }
            public void ErrorFormat(string format, params object[] args) { Write("ERROR", name, Format(format, args), null); }
        }
    }
}
