/*
 * Turns arrays of Agatha requests and responses into DataContractSerializer bytes, with optional
 * GZip compression, and back again. Both serializers are built on first use over the known types
 * from KnownTypeProvider, then reused by every later call. The compressed writers call the plain
 * serializers and gzip the result. The compressed readers unzip into a memory buffer and pass it
 * to the plain readers, so the two formats differ only by the GZip layer. A null or empty input
 * array yields null, or for the stream variants writes nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Elnero.Playback.Client.Shared.Logging;
using System.Reflection;
using System.Runtime.Serialization;
using Agatha.Common;
using Agatha.Common.WCF;

namespace Elnero.Playback.Client.Shared.Communication.Tcp
{
    public static class RequestExtensions
    {
        private static readonly ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static IEnumerable<Type> _knownTypes;
        private static DataContractSerializer _requestSerializer;
        private static DataContractSerializer _responseSerializer;

        /// <summary>
        /// Fetched once and shared by both serializers, so a type outside this set cannot be
        /// serialized in a request or response.
        /// </summary>
        static IEnumerable<Type> KnownTypes => _knownTypes ?? (_knownTypes = KnownTypeProvider.GetKnownTypes(null));

        /// <summary>
        /// Serializes the whole Request[] as one object graph.
        /// </summary>
        static DataContractSerializer RequestSerializer => _requestSerializer ?? (_requestSerializer = new DataContractSerializer(typeof(Request[]), KnownTypes));

        static DataContractSerializer ResponseSerializer => _responseSerializer ?? (_responseSerializer = new DataContractSerializer(typeof(Response[]), KnownTypes));

        #region Serialization

        /// <summary>
        /// Returns null rather than an empty payload when there is nothing to send. Otherwise it
        /// returns the serializer's output, written to a fresh MemoryStream.
        /// </summary>
        public static byte[] SerializeToBinary(this Request[] requests)
        {
            if (requests == null || requests.Length == 0)
            {
                return null;
            }

            using (MemoryStream ms = new MemoryStream())
            {
                RequestSerializer.WriteObject(ms, requests);

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Same as the request overload, but uses the Response[] serializer.
        /// </summary>
        public static byte[] SerializeToBinary(this Response[] responses)
        {
            if (responses == null || responses.Length == 0)
            {
                return null;
            }

            using (MemoryStream ms = new MemoryStream())
            {
                ResponseSerializer.WriteObject(ms, responses);

                return ms.ToArray();
            }
        }

        /// <summary>
        /// The helper disposes its GZipStream before ToArray runs here, so the gzip trailer is
        /// already in ms.
        /// </summary>
        public static byte[] SerializeToCompressedBinary(this Request[] requests)
        {
            if (requests == null || requests.Length == 0)
            {
                return null;
            }

            using (MemoryStream ms = new MemoryStream())
            {
                SerializeToCompressedBinaryMemoryStream(requests, ms);
                return ms.ToArray();
            }
        }

        public static byte[] SerializeToCompressedBinary(this Response[] responses)
        {
            if (responses == null || responses.Length == 0)
            {
                return null;
            }

            using (MemoryStream ms = new MemoryStream())
            {
                SerializeToCompressedBinaryMemoryStream(responses, ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Appends gzip data at the current position of ms and leaves ms open, because the
        /// GZipStream is created with leaveOpen set to true. Callers can still read ms or call
        /// ToArray on it afterwards.
        /// </summary>
        public static void SerializeToCompressedBinaryMemoryStream(this Request[] requests, MemoryStream ms)
        {
            if (requests == null || requests.Length == 0) return;

            byte[] bytes = requests.SerializeToBinary();

            if (bytes != null)
            {
                // Disposing the GZipStream at the end of this block flushes the last compressed
                // block and the trailer. Reading ms before that point gives a truncated archive.
                using (System.IO.Compression.GZipStream gzipStream = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Compress, true))
                {
                    gzipStream.Write(bytes, 0, bytes.Length);
                }
            }
        }

        public static void SerializeToCompressedBinaryMemoryStream(this Response[] responses, MemoryStream ms)
        {
            if (responses == null || responses.Length == 0) return;

            byte[] bytes = responses.SerializeToBinary();

            if (bytes != null)
            {
                using (System.IO.Compression.GZipStream gzipStream = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Compress, true))
                {
                    gzipStream.Write(bytes, 0, bytes.Length);
                }
            }
        }

        /// <summary>
        /// A null array makes the MemoryStream constructor throw, so the null that
        /// SerializeToBinary returns for empty input cannot be read back through here.
        /// </summary>
        public static Request[] DeserializeRequestFromBinary(this byte[] data)
        {
            using (var ms = new MemoryStream(data))
            {
                return ms.DeserializeRequestFromBinary();
            }
        }

        public static Response[] DeserializeResponseFromBinary(this byte[] data)
        {
            using (var ms = new MemoryStream(data))
            {
                return ms.DeserializeResponseFromBinary();
            }
        }

        /// <summary>
        /// Rewinds to the start before reading, so the stream must be seekable and any bytes before
        /// its current position are parsed too. The decompressing readers rely on this rewind,
        /// because their buffer sits at its end after being filled.
        /// </summary>
        public static Request[] DeserializeRequestFromBinary(this Stream ms)
        {
            ms.Position = 0;
            return (Request[])RequestSerializer.ReadObject(ms);
        }

        public static Response[] DeserializeResponseFromBinary(this Stream ms)
        {
            // Times only the ReadObject call and logs the result at debug level.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            
            ms.Position = 0;
            object deserializedObject = ResponseSerializer.ReadObject(ms);

            sw.Stop();
            logger.DebugFormat("DataContractSerializer deserialized in [{0}]ms.", sw.ElapsedMilliseconds);

            return (Response[])deserializedObject;
        }

        public static Request[] DeserializeRequestFromCompressedBinary(this Stream ms)
        {
            // Copies the decompressed data in 4096-byte chunks until Read returns 0, then parses
            // the whole buffer.
            byte[] buffer = new byte[4096];

            using (MemoryStream decompressedMemoryStream = new MemoryStream())
            {
                // Created without leaveOpen, so disposing the GZipStream also closes the input
                // stream ms.
                using (System.IO.Compression.GZipStream gzipStream = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress))
                {
                    int count;
                    while ((count = gzipStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        decompressedMemoryStream.Write(buffer, 0, count);
                    }
                }
                return decompressedMemoryStream.DeserializeRequestFromBinary();
            }
        }

        public static Response[] DeserializeResponseFromCompressedBinary(this Stream ms)
        {
            byte[] buffer = new byte[4096];
            // The stopwatch stops once decompression ends, so the logged time leaves out
            // deserialization, which the plain reader times separately.
            var sw = System.Diagnostics.Stopwatch.StartNew();

            using (MemoryStream decompressedMemoryStream = new MemoryStream())
            {
                using (System.IO.Compression.GZipStream gzipStream = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress))
                {
                    int count;
                    while ((count = gzipStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        decompressedMemoryStream.Write(buffer, 0, count);
                    }
                }

                sw.Stop();
                logger.DebugFormat("Decompressed message in [{0}]ms. Size is [{1}] bytes.", sw.ElapsedMilliseconds, decompressedMemoryStream.Length);

                return decompressedMemoryStream.DeserializeResponseFromBinary();
            }
        }

        /// <summary>
        /// The GZipStream inside closes this MemoryStream, and the outer using then disposes it a
        /// second time.
        /// </summary>
        public static Request[] DeserializeRequestFromCompressedBinary(this byte[] bytes)
        {
            using (var ms = new MemoryStream(bytes))
            {
                return ms.DeserializeRequestFromCompressedBinary();
            }
        }

        public static Response[] DeserializeResponseFromCompressedBinary(this byte[] bytes)
        {
            using (var ms = new MemoryStream(bytes))
            {
                return ms.DeserializeResponseFromCompressedBinary();
            }
        }

        #endregion
    }
}
