// Stand-in for the CMS check-in server, reached the way the player reaches a Cloud Extender (NetworkService's TCP mode,
// OverrideEndpointIP/OverrideEndpointPort); the CMS is a server that commands other machines and is not rebuilt.
// The framing is the one of the player's RequestProcessorTcpAgent (001), serialized by its own RequestExtensions:
//   request frame:  int32 length, 1 byte "compressed" flag, then the (gzipped) DataContract Request[]
//   reply:          the same frame around the gzipped Response[], one response per request in request order
//   one-way frame:  OneWayRequest[] (the check-in acknowledgement): no reply
//   a lone FileRequest: int64 length, then the raw bytes of the whole file (length 0 when there is no such file)
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Agatha.Common;
using Elnero.Playback.Client.Shared.Communication.Tcp;
using Elnero.Playback.Client.Shared.Logging;
using TorroRen.Common;

namespace CmsStandIn
{
    public class TcpServer : IDisposable
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(TcpServer));

        private readonly CheckInProcessor processor;
        private readonly StorageServer storage;
        private readonly TcpListener listener;

        public TcpServer(CheckInProcessor processor, StorageServer storage, int port)
        {
            this.processor = processor;
            this.storage = storage;
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "tcp" }.Start();
        }

        private void Listen()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true, Name = "tcp-client" }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    stream.ReadTimeout = 120000;
                    var length = BitConverter.ToInt32(ReadExactly(stream, 4), 0);
                    var compressed = BitConverter.ToBoolean(ReadExactly(stream, 1), 0);
                    var message = ReadExactly(stream, length);
                    var requests = compressed ? message.DeserializeRequestFromCompressedBinary() : message.DeserializeRequestFromBinary();

                    if (requests.Length > 0 && requests.All(r => r is OneWayRequest))
                    {
                        processor.ProcessOneWay("tcp", requests.Cast<OneWayRequest>().ToArray());
                        return;
                    }

                    if (requests.Length == 1 && requests[0] is FileRequest)
                    {
                        SendFile(stream, (FileRequest)requests[0]);
                    }
                    else
                    {
                        var reply = processor.Process("tcp", requests).SerializeToCompressedBinary();
                        stream.Write(BitConverter.GetBytes(reply.Length), 0, 4);
                        stream.Write(BitConverter.GetBytes(true), 0, 1);
                        stream.Write(reply, 0, reply.Length);
                    }
                    stream.Flush();
                    // Let the player read everything before the connection goes away.
                    client.Client.Shutdown(SocketShutdown.Send);
                    var rest = new byte[256];
                    while (stream.Read(rest, 0, rest.Length) > 0)
                    {
                    }
                }
                catch (Exception e)
                {
                    Logger.Warn("[tcp] connection failed: " + e.Message);
                }
            }
        }

        private void SendFile(NetworkStream stream, FileRequest request)
        {
            string file = null;
            try
            {
                file = processor.FindFile(request, storage);
            }
            catch (Exception e)
            {
                Logger.Error("The scenario cannot be read: " + e.Message);
            }

            if (file == null)
            {
                Logger.InfoFormat("[tcp] FileRequest {0} ({1}, {2}) -> no such file", request.FileID, request.URN, request.FileType);
                stream.Write(BitConverter.GetBytes(0L), 0, 8);
                return;
            }

            var length = new FileInfo(file).Length;
            Logger.InfoFormat("[tcp] FileRequest {0} ({1}, {2}, chunk {3}) -> {4}, {5} byte(s)", request.FileID, request.URN, request.FileType, request.ChunkIndex,
                Path.GetFileName(file), length);
            stream.Write(BitConverter.GetBytes(length), 0, 8);
            using (var source = File.OpenRead(file))
            {
                source.CopyTo(stream);
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            var done = 0;
            while (done < count)
            {
                var read = stream.Read(buffer, done, count - done);
                if (read <= 0)
                {
                    throw new EndOfStreamException(string.Format("The connection closed after {0} of {1} byte(s).", done, count));
                }
                done += read;
            }
            return buffer;
        }

        public void Dispose()
        {
            try
            {
                listener.Stop();
            }
            catch (Exception)
            {
            }
        }
    }
}
