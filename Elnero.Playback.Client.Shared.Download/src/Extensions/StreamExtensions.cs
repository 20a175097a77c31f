/*
 * Copies a block of bytes from a stream into a file at a given position.
 */
using System;
using System.IO;
using Elnero.Playback.Client.Shared.IO;

namespace Elnero.Playback.Client.Shared.Download.Extensions
{
    public static class StreamExtensions
    {
        /// <summary>
        /// Reads until length bytes have arrived or Read returns 0; if the stream ends early, for
        /// example length 100 with only 60 bytes left, just those 60 bytes are written at offset.
        /// </summary>
        internal static void AppendToFile(this Stream stream, Int64 offset, Int32 length, String path)
        {
            var buffer = new Byte[length];
            var remain = length;
            var read = 0;

            while (remain > 0)
            {
                var piece = stream.Read(buffer, read, remain);
                if (piece == 0)
                {
                    break;
                }

                read += piece;
                remain -= piece;
            }

            length = read;

            using (var writer = Elnero.Playback.Client.Shared.IO.File.OpenWrite(new Uri(path), false))
            {
                writer.Seek(offset, SeekOrigin.Begin);
                writer.Write(buffer, 0, length);
            }
        }
    }
}
