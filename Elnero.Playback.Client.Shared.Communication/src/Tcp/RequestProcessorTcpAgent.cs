using System;
using System.Linq;
using System.Net.Sockets;
using TorroRen.Common;
using Agatha.Common;
using Elnero.Playback.Client.Shared.Logging;
using ILogger = Elnero.Playback.Client.Shared.Logging.ILogger;

namespace Elnero.Playback.Client.Shared.Communication.Tcp
{
    public class RequestProcessorTcpAgent : IRequestProcessor, IDisposable
    {
        protected static readonly ILogger Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private readonly string _host;
        private readonly int _port;
        private bool _disposed;

        public RequestProcessorTcpAgent(string host, int port)
        {
            _host = host;
            _port = port;
        }

        /// <summary>
        /// Process the requests by sending them to the server program for processing.
        /// The server program will run the requests against the server databases.
        /// Note that binary serialization/deserialization is required for this to work.
        /// Therefore all objects and exceptions returned from the server must be marked
        /// with the [Serializable] attribute or will not be marshalled back to the client.
        /// </summary>
        /// <param name="requests">Requests.</param>
        /// <returns>Responses.</returns>
        public Response[] Process(Request[] requests)
        {
            Response[] responses = null;

            try
            {
                var requestBytes = requests.SerializeToCompressedBinary();

                if ((requestBytes == null) || (requestBytes.Length == 0))
                    return null;

                // connect to the server; responses will be deserialized in this method
                using (var tcpClient = new TcpClient(_host, _port))
                {
                    // needed for large files so we don't timeout
                    tcpClient.Client.ReceiveTimeout = 120000; // 2 minutes
                    using (var stream = tcpClient.GetStream())
                    {
                        stream.ReadTimeout = 120000;
                        if (SendRequests(stream, requestBytes))
                        {
                            if (requests.Length == 1 && requests.First() is FileRequest)
                            {
                                var req = requests.First() as FileRequest;
                                responses = ReceiveFile(tcpClient, stream, req.TempUri, req.FileID);
                            }
                            else
                            {
                                responses = ReceiveResponses(tcpClient, stream);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Error("TCP Connection error", ex);
                throw;
            }

            if (responses == null)
            {
                throw new Exception("Responses is null");
            }

            return responses;
        }

        private static bool SendRequests(System.IO.Stream stream, byte[] messageToSend)
        {
            // send length of content/message
            stream.Write(BitConverter.GetBytes(messageToSend.Length), 0, (int) 4);

            // send a flag indiciating compression or not
            stream.Write(BitConverter.GetBytes(true), 0, 1);
            
            // send the actual data
            stream.Write(messageToSend, 0, messageToSend.Length);

            return true;
        }

        private static Response[] ReceiveFile(TcpClient client, NetworkStream stream, Uri tempPath, Guid fileID)
        {
            Logger.InfoFormat("Downloading file [{0}] into [{1}]", fileID.ToString(), tempPath);
            var response = new FileResponse();

            var fileLength = BitConverter.ToInt64(ReadDataWithRetries(client, stream, 8), 0); //8 is size of long

            if (fileLength > 0)
            {
                using (var writeStream = Elnero.Playback.Client.Shared.IO.File.OpenWrite(tempPath, false))
                {
                    ReadFileWithRetries(client, stream, fileLength, writeStream);
                }

                response.StreamCompleted = true;
                Logger.InfoFormat("File [{0}] downloaded into [{1}]", fileID.ToString(), tempPath);

            }
            return new Response[] { response };
        }

        private static byte[] ReadDataWithRetries(TcpClient tcpClient, NetworkStream stream, int lengthOfMessage)
        {
            var bytes = new byte[lengthOfMessage];
            int bytesRead = 0;
            int tryCount = 0;
            int remainingBytes = lengthOfMessage;

            while (bytesRead < lengthOfMessage)
            {
                if (tcpClient.Client.Poll(1000000, SelectMode.SelectRead))
                {
                    if (!stream.DataAvailable)
                    {
                        //connection has been closed
                        throw new Exception("ReadDataWithRetries - Cloud Extender dropped the connection. Look at Cloud Extender logs for Exception");
                    }
                }

                if (!stream.DataAvailable)
                {
                    tryCount++;
                    if (tryCount >= 60)
                    {
                        throw new Exception(string.Format("ReadDataWithRetries - No data available after {0} seconds.", 60));
                    }
                }
                else
                {
                    //we got data
                    var currentRead = stream.Read(bytes, bytesRead, remainingBytes);
                    if (currentRead == 0)
                        break;
                    bytesRead += currentRead;
                    remainingBytes -= currentRead;
                    tryCount= 0;//reset retry count as we got data
                }
            }
            return bytes;
        }

        private static void ReadFileWithRetries(TcpClient tcpClient, NetworkStream stream, long lengthOfMessage, System.IO.Stream writeStream)
        {
            long bytesRead = 0;
            int tryCount = 0;

            var buffer = new byte[8192];

            while (bytesRead < lengthOfMessage)
            {
                if (tcpClient.Client.Poll(1000000, SelectMode.SelectRead))
                {
                    if (!stream.DataAvailable)
                    {
                        //connection has been closed
                        throw new Exception("ReadDataWithRetries - Cloud Extender dropped the connection. Look at Cloud Extender logs for Exception");
                    }
                }

                if (!stream.DataAvailable)
                {
                    tryCount++;
                    if (tryCount >= 60)
                    {
                        throw new Exception(string.Format("ReadFileWithRetries - No data available after {0} seconds.", 60));
                    }
                }
                else
                {
                    //we got data
                    var currentRead = stream.Read(buffer, 0, buffer.Length);

                    if (currentRead == 0)
                        break;

                    writeStream.Write(buffer, 0, currentRead);
                    bytesRead += currentRead;
                    tryCount = 0;//reset retry count as we got data
                }
            }
        }

        private static Response[] ReceiveResponses(TcpClient client, NetworkStream stream)
        {
            var lengthOfMessage = BitConverter.ToInt32(ReadDataWithRetries(client, stream, 4), 0); //4 is size of int

            var compressed = BitConverter.ToBoolean(ReadDataWithRetries(client, stream, 1), 0); //1 is size of bool

            if (lengthOfMessage > 0)
            {
                var messageBytes = ReadDataWithRetries(client, stream, lengthOfMessage);
                
				Logger.InfoFormat("Received message of [{0}] bytes.", messageBytes.Length);
                if (!compressed)
                {
                    return messageBytes.DeserializeResponseFromBinary();
                }
                else
                {
                    return messageBytes.DeserializeResponseFromCompressedBinary();
                }
            }
            return null;
        }

        /// <summary>
        /// Process the requests by sending them to the server program for processing.
        /// The server program will run the requests against the server databases.
        /// Note that binary serialization/deserialization is required for this to work.
        /// Therefore all objects and exceptions returned from the server must be marked
        /// with the [Serializable] attribute or will not be marshalled back to the client.
        /// </summary>
        /// <param name="requests">Requests.</param>
        public void ProcessOneWayRequests(params OneWayRequest[] requests)
        {
            try
            {
                // connect to the server; requests will be serialized in this method
                using (var tcpClient = new TcpClient(_host, _port))
                {
                    var messageToSend = Array.ConvertAll(requests, (Converter<OneWayRequest, Request>)(i => i)).SerializeToCompressedBinary();

                    if ((messageToSend == null) || (messageToSend.Length == 0))
                        return;

                    using (var stream = tcpClient.GetStream()){
                        SendRequests(stream, messageToSend);
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Error("TCP Connection error", ex);
                throw;
            }
        }

        #region IDisposable Members

        ~RequestProcessorTcpAgent()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }
        #endregion
    }
}
