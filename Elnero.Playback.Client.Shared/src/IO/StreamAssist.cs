/*
 * Copies one stream into another in fixed-size chunks, optionally closing both afterwards. The
 * short overloads use an 8192-byte buffer, and the two-argument one closes both streams.
 */
using System.IO;

namespace Elnero.Playback.Client.Shared.IO {
    public static class StreamAssist {
        public static void Save(Stream from, Stream to)
        {
            Save(from, to, 1024 * 8, true);
        }

        public static void Save(Stream from, Stream to, bool close)
        {
            Save(from, to, 1024 * 8, close);
        }

        public static void Save(Stream from, Stream to, int bufferSize, bool close)
        {
            try {
                long total = 0;
                byte[] buffer = new byte[bufferSize];

                int read = 0;

                // A Read result of 0 marks the end of the source. Each chunk writes only the bytes
                // actually read.
                while ((read = from.Read(buffer, 0, buffer.Length)) > 0) {
                    to.Write(buffer, 0, read);
                    total += read;
                }
            } finally {
                // This runs in finally, so both streams are closed even when the copy throws.
                if (close) {
                    from.Close();
                    to.Close();
                }
            }
        }
    }
}
