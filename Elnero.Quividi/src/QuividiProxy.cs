/*
 * Keeps one websocket open to a remote server and forwards design start and end events from
 * playback to it. The constructor takes the address and port from attribute overrides or global
 * config, opens the socket and waits up to a second for Opened. Sends run on the thread pool under
 * _socketLock and are skipped unless the socket is open. When the socket closes it is torn down,
 * and a 5-second timer rebuilds it until Opened stops the timer. isDisposed, read under the same
 * lock, halts sends, reconnects and timer work after Dispose.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Timers;
using Elnero.Playback.Client.Shared.Enumerations;
using Elnero.Playback.Client.Shared.Logging;
using TorroRen.Configuration;
using TorroRen.Playlist.Interfaces;
using TorroRen.ServiceStack;
using SuperSocket.ClientEngine;
using Timer = System.Timers.Timer;
using WebSocket = WebSocket4Net.WebSocket;

namespace Elnero.Quividi.Quividi
{
    public class QuividiProxy : IDisposable
    {
        protected static readonly ILogger _logger = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        private readonly QuividiContentProtocol _protocol;
        /// <summary>
        /// Null means the proxy is disabled: the event entry points check it and return early.
        /// </summary>
        private string IpAddress { get; set; }
        private int Port { get; set; }

        /// <summary>
        /// Set by websocket_Opened, waited on by the constructor and closed by Dispose.
        /// </summary>
        private ManualResetEvent _isInitialized;

        /// <summary>
        /// Serializes access to _webSocket, _reconnectionTimer and isDisposed across thread-pool
        /// sends, socket events, timer ticks and Dispose.
        /// </summary>
        private readonly object _socketLock = new object();
        private Timer _reconnectionTimer;
        private IWebSocket _webSocket;
        private bool isDisposed;

        public QuividiProxy(Dictionary<string, string> attributes, IConfigurationService configService = null, 
                                IWebSocket testSocket = null)
        {
            DetermineAndSetAddressAndPort(attributes, configService);

            // The protocol and wait handle are created only when an address was found. Otherwise
            // no socket is built and every later send returns at once.
            if (IpAddress != null)
            {
                _protocol = new QuividiContentProtocol();
                _isInitialized = new ManualResetEvent(false);

                try
                {
                    CreateAndOpenSocket(testSocket);
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Error connecting to Quividi on ws://{0}:{1}/ . Quividi events will not be available.", IpAddress, Port), ex);
                    // Clearing the address disables all later sends. The wait below still runs, so
                    // a failed connect also times out and logs the warning.
                    IpAddress = null;
                }
                // A timeout only logs; the socket may still open later and raise Opened.
                if (!_isInitialized.WaitOne(1000))
                {
                    _logger.Warn("Failed to open Quividi websocket on time");
                }
            }
        }

        private void CreateAndOpenSocket(IWebSocket testSocket)
        {
            // A real socket negotiates the protocol's name as its subprotocol; a supplied test
            // socket is used as is.
            if (testSocket == null)
                _webSocket = new WebSocketWrapper(string.Format("ws://{0}:{1}/", IpAddress, Port), _protocol.Name);
            else _webSocket = testSocket;

            // Handlers are attached before Open so events raised while connecting reach this
            // proxy.
            _webSocket.Error += webSocket_Error;
            _webSocket.MessageReceived += webSocket_MessageReceived;
            _webSocket.Opened += websocket_Opened;
            _webSocket.Closed += websocket_Closed;
            _webSocket.Open();
        }

        private void DetermineAndSetAddressAndPort(Dictionary<string, string> attributes, IConfigurationService configService)
        {
            string ipAddress;
            string port;

            // Overrides win only when both keys exist and both values pass
            // TryAssignAddressAndPort. For example, an override port of "abc" fails the parse, and
            // the global settings are used instead.
            if (attributes == null || 
                !attributes.TryGetValue("quividiAddressOverride", out ipAddress) || 
                !attributes.TryGetValue("quividiPortOverride", out port) || 
                !TryAssignAddressAndPort(ipAddress, port))
            {
                // use the global settings
                if (configService == null)
                    configService = ServiceManager.ConfigurationService;
                if (configService != null)
                {
                    ipAddress = configService.GetValue("TorroRen.Quividi", "Quividi.Address", null);
                    port = configService.GetValue("TorroRen.Quividi", "Quividi.Port", null);
                    // If the config values are missing or not valid, IpAddress stays null and the
                    // proxy stays disabled.
                    TryAssignAddressAndPort(ipAddress, port);
                }
                
            }
        }

        private bool TryAssignAddressAndPort(string ipAddress, string portString)
        {
            int port;
            // Both strings must be non-empty and the port must parse as an int. The fields are
            // written only on success, so a failed attempt leaves earlier values untouched.
            if (string.IsNullOrEmpty(ipAddress) || string.IsNullOrEmpty(portString) || !int.TryParse(portString, out port))
                return false;
            Port = port;
            IpAddress = ipAddress;
            return true;
        }

        public void View_OnExecutionProgress(object sender, IExecution execution, ExecutionProgress progress)
        {
            if (IpAddress == null)
                return;
            // ReadyToPlay is matched exactly, but Complete is tested as a flag. Any progress value
            // that includes Complete therefore sends a stop.
            if (progress == ExecutionProgress.ReadyToPlay)
            {
                SignalDesignStart(execution);
                return;
            }

            if ((progress & ExecutionProgress.Complete) != 0)
                SignalDesignEnd(execution);
        }

        private void SignalDesignStart(IExecution execution)
        {
            if (IpAddress == null)
                return;
            // The caller returns at once. The lock keeps a send from overlapping socket teardown,
            // reconnection or Dispose.
            ThreadPool.QueueUserWorkItem(ts =>
            {
                try
                {
                    lock (_socketLock)
                    {
                        if (isDisposed)
                            return;
                        // Messages raised while the socket is closed or still connecting are
                        // dropped, not queued.
                        if (_webSocket != null && _webSocket.State == WebSocket4Net.WebSocketState.Open)
                        {
                            _webSocket.Send(_protocol.EncodeDesignStart(execution));
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("Error sending clip start to Quividi", ex);
                }
            });
        }

        private void SignalDesignEnd(IExecution execution)
        {
            if (IpAddress == null)
                return;
            ThreadPool.QueueUserWorkItem(ts =>
            {
                try
                {
                    lock (_socketLock)
                    {
                        if (isDisposed)
                            return;
                        if (_webSocket != null && _webSocket.State == WebSocket4Net.WebSocketState.Open)
                        {
                            // The stop message carries only the clip id, which is resolved the
                            // same way as for the start.
                            _webSocket.Send(_protocol.EncodeDesignEnd(execution));
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("Error sending clip stop to Quividi", ex);
                }
            });
        }

        public void webSocket_Error(object sender, ErrorEventArgs e)
        {
            _logger.Error(e.Exception);
        }

        public void webSocket_MessageReceived(object sender, WebSocket4Net.MessageReceivedEventArgs e)
        {
            // An empty result means the server replied "ok"; any other reply is logged as a
            // warning.
            if (!string.IsNullOrEmpty(_protocol.HandleResponse(e.Message)))
                _logger.Warn(e.Message);
        }

        public void websocket_Opened(object sender, EventArgs e)
        {
            // Releases the constructor's wait on every open, including reconnects.
            _isInitialized.Set();
            _logger.Info("Connected successfully to Quividi");
            lock (_socketLock)
            {
                if (isDisposed)
                    return;
                // After a reconnect this stops the retry timer; on the first connect the timer is
                // still null.
                if (_reconnectionTimer != null)
                {
                    _reconnectionTimer.Stop();
                    _reconnectionTimer.Dispose();
                    _reconnectionTimer = null;
                }
            }
        }

        public void websocket_Closed(object sender, EventArgs e)
        {
            _logger.Warn("Quividi connection closed");
            lock (_socketLock)
            {
                // A Closed event is ignored after Dispose, or while the current socket still
                // reports Open.
                if (isDisposed || (_webSocket != null && _webSocket.State == WebSocket4Net.WebSocketState.Open))
                    return;
                try
                {
                    // Unsubscribes from the socket and nulls _webSocket. The null is what the
                    // timer tick checks before building a new socket.
                    DisposeWebSocket();
                }
                catch (Exception ex)
                {
                    _logger.Error("Error disposing of Quividi Websocket", ex);
                }
                // Repeated Closed events reuse the existing timer instead of starting more.
                if (_reconnectionTimer == null)
                    SetupReconnectionTimer();
            }
        }

        private void SetupReconnectionTimer()
        {
            try
            {
                // System.Timers.Timer repeats by default, so a rebuild is attempted every 5000 ms
                // until Opened disposes the timer.
                _reconnectionTimer = new Timer(5000);
                _reconnectionTimer.Elapsed += _reconnectionTimer_Elapsed;
                _reconnectionTimer.Start();
            }
            catch (Exception ex)
            {
                _logger.Error("Error attempting to setup timer to reopen Quividi WebSocket", ex);
            }
        }

        void _reconnectionTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _logger.Debug("Attempting to reconnect to Quividi");
            lock (_socketLock)
            {
                if (isDisposed)
                    return;
                // A tick builds a socket only after the old one was torn down; while a socket
                // exists but is not yet open, ticks do nothing.
                if (_webSocket == null)
                {
                    try
                    {
                        CreateAndOpenSocket(null);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Error attempting to reopen Quividi Websocket", ex);
                        // try next timer time
                    }
                }
            }
        }

        public void Dispose()
        {
            var lockAcquired = false;
            try
            {
                // Waits at most 500 ms for the lock. If it is not taken, the proxy is still marked
                // disposed and the socket torn down.
                if (Monitor.TryEnter(_socketLock, 500))
                    lockAcquired = true;
    
                // Set before teardown so any handler, tick or queued send that takes the lock
                // afterwards returns without touching the socket.
                isDisposed = true;
                DisposeWebSocket();
            }
            catch { }
            finally
            {
                if (lockAcquired)
                    Monitor.Exit(_socketLock);
                lockAcquired = false;
            }
           
            
            if (_isInitialized != null)
	        {
                try
                {
                    _isInitialized.Close();
                    _isInitialized = null;
                }
                catch { }
	        }

            try
            {
                // The second lock attempt guards timer disposal against a tick or Closed handler
                // running at the same time.
                if (Monitor.TryEnter(_socketLock, 500))
                    lockAcquired = true;
        	    if (_reconnectionTimer != null)
                {
                    _reconnectionTimer.Dispose();
                    _reconnectionTimer = null;
                }
            }
            catch { }
            finally
            {
                if (lockAcquired)
                    Monitor.Exit(_socketLock);
                lockAcquired = false;
            }
        }

        private void DisposeWebSocket()
        {
            // Handlers are removed before disposing so events from the old socket no longer reach
            // this proxy.
            if (_webSocket != null)
            {
                _webSocket.Error -= webSocket_Error;
                _webSocket.MessageReceived -= webSocket_MessageReceived;
                _webSocket.Opened -= websocket_Opened;
                _webSocket.Closed -= websocket_Closed;

                _webSocket.Dispose();
                _webSocket = null;
            }
        }
    }
}
