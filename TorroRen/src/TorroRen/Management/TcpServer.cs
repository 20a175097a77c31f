/*
 * Serves a request-reply protocol on the loopback interface. Each connection carries one ASCII
 * request, which the subclass turns into a reply through ProcessRequest, and the connection is
 * then closed. Accepts are chained asynchronously, with each callback arming the next accept
 * before it serves its own client. Start and Stop share IsStarted and the listener field, and Stop
 * nulls the listener, which ends the accept chain.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Elnero.Playback.Client.Shared.Logging;

namespace TorroRen.Management
{
    /// <summary>
    /// Tcp connection handler
    /// </summary>
    public abstract class TcpServer
    {
        #region Logging
        protected static readonly ILogger Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        private TcpListener _listener;
        /// <summary>
        /// Set before the listener is created; a failed start goes through Stop, which clears it so
        /// Start can be tried again.
        /// </summary>
        protected bool IsStarted;

        protected abstract string ProcessRequest(string request);

        public void Start(int port)
        {
            // A second Start while running returns at once, even when given a different port.
            if (IsStarted)
            {
                return;
            }

            IsStarted = true;
            Logger.Info("Starting TCP listener...");

            try 
            {
                // Bound to the loopback address, so only processes on the same machine can
                // connect.
                _listener = new TcpListener(IPAddress.Loopback, port);
                _listener.Start();
                // Arms the first accept; each callback arms the next one, so the listener keeps
                // accepting until Stop.
                _listener.BeginAcceptTcpClient(HandleAsyncConnection, _listener);
            }
            catch (Exception ex)
            {
                // Any failure during bind or start is logged as the port being in use.
                Logger.Error(String.Format("Socket was in use (port {0})", port), ex);
                Stop();
            }
        }

        private void HandleAsyncConnection(IAsyncResult res)
        {
            var listener=(TcpListener)res.AsyncState;
            // After Stop, _listener is null and the callback returns without arming another
            // accept, which ends the chain.
            if (listener == null || _listener == null) return;

            try
            {
                // The next accept is armed before this client is served, so a slow client does not
                // hold up others and ProcessRequest can run on several threads at once.
                _listener.BeginAcceptTcpClient(HandleAsyncConnection, _listener);
                using(var client = listener.EndAcceptTcpClient(res))
                {
                    HandleClient(client);
                    client.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("HandleAsyncConnection error", ex);
            }
        }

        private void HandleClient(TcpClient client)
        {
            // Reads 1024-byte chunks until no more bytes are already buffered; the request is
            // whatever has arrived by then, decoded as ASCII, where bytes above 127 become '?'.
            var bytes = new byte[1024];
            var request = string.Empty;
            var response = string.Empty;
            using(var stream = client.GetStream())
            {
                do
                {
                    int bytesRead = stream.Read(bytes, 0, bytes.Length);
                    request += Encoding.ASCII.GetString(bytes, 0, bytesRead);
                }
                while(stream.DataAvailable);

                Logger.DebugFormat("Received TCP request : {0}", request);
                try
                {
                    // If ProcessRequest throws, the error is logged and response stays empty, so
                    // the client gets zero bytes before the connection closes.
                    response = ProcessRequest(request);
                }
                catch (Exception ex)
                {
                    Logger.ErrorFormat("Request Failed to process because :{0}", ex);
                }
                Logger.DebugFormat("Send TCP response : {0}", response);
			                
			    var msg = Encoding.ASCII.GetBytes(response);
                stream.Write(msg, 0, msg.Length);
            }
        }
        
        /// <summary>
        /// Clearing _listener is what stops pending accept callbacks; calling this before Start
        /// only resets IsStarted.
        /// </summary>
        public void Stop()
        {
            IsStarted = false;
            if (_listener != null)
            {
                _listener.Stop();
                _listener = null;
            }
        }

    }
}
