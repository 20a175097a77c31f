/*
 * IWebSocket gives the proxy a narrow view of a WebSocket4Net client, so tests can pass in their
 * own socket. WebSocketWrapper builds a WebSocket from a URI and subprotocol name and forwards
 * State, Open, Send, Dispose and each event subscription to it.
 */
using System;
using SuperSocket.ClientEngine;
using WebSocket4Net;

namespace Elnero.Quividi.Quividi
{
    public interface IWebSocket
    {
        event EventHandler<ErrorEventArgs> Error;
        event EventHandler<MessageReceivedEventArgs> MessageReceived;
        event EventHandler Opened;
        event EventHandler Closed;
        WebSocketState State { get; }

        void Dispose();
        void Open();
        void Send(string v);
    }

    public class WebSocketWrapper : IWebSocket
    {
        /// <summary>
        /// Only the two-argument constructor assigns this. After the parameterless one it stays
        /// null, so a derived class must set it before any member that dereferences it is used.
        /// </summary>
        protected WebSocket _webSocket;

        public WebSocketState State
        {
            get { return _webSocket.State; }
        }

        /// <summary>
        /// Handlers are added straight to the inner socket. Removing the same delegate through the
        /// wrapper therefore removes it there, which the proxy's teardown relies on.
        /// </summary>
        public event EventHandler<ErrorEventArgs> Error
        {
            add { _webSocket.Error += value; }
            remove { _webSocket.Error -= value; }
        }

        public virtual event EventHandler<MessageReceivedEventArgs> MessageReceived
        {
            add { _webSocket.MessageReceived += value; }
            remove { _webSocket.MessageReceived -= value; }
        }

        public virtual event EventHandler Opened
        {
            add { _webSocket.Opened += value; }
            remove { _webSocket.Opened -= value; }
        }

        public virtual event EventHandler Closed
        {
            add { _webSocket.Closed += value; }
            remove { _webSocket.Closed -= value; }
        }

        public WebSocketWrapper()
        {
        }

        public WebSocketWrapper(string uri, string protocolName)
        {
            _webSocket = new WebSocket(uri, protocolName);
        }

        public virtual void Open()
        {
            _webSocket.Open();
        }

        public virtual void Send(string v)
        {
            _webSocket.Send(v);
        }

        public virtual void Dispose()
        {
            _webSocket.Dispose();
        }
    }
}
