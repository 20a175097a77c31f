using System;
using System.Net;
using Elnero.Playback.Client.Shared.Communication.Interfaces;
using Elnero.Playback.Client.Shared.Logging;

namespace Elnero.Playback.Client.Shared.Communication
{
    /// <summary>
    /// The player's HTTP proxy setting. When it is off or incomplete every address is bypassed.
    /// </summary>
    public class WebProxyConfiguration : IWebProxyConfiguration
    {
        private readonly bool _useProxy;
        private readonly string _host;
        private readonly int _port;
        private readonly WebProxy _proxy;

        public WebProxyConfiguration(bool useProxy, string host, int port, ILogger logger)
        {
            _useProxy = useProxy;
            _host = host == null ? null : host.Trim();
            _port = port;

            if (IsProxyValid())
            {
                _proxy = new WebProxy(ProxyAddressString);
                logger.InfoFormat("Using web proxy [{0}]", ProxyAddressString);
            }
            else if (useProxy)
            {
                logger.WarnFormat("Web proxy is enabled but host [{0}] or port [{1}] is not valid. No proxy will be used.", host, port);
            }
        }

        public bool IsProxyValid()
        {
            return _useProxy && !string.IsNullOrEmpty(_host) && _port > 0 && _port <= 65535;
        }

        public string ProxyAddressString
        {
            get { return (_host.Contains("://") ? _host : "http://" + _host) + ":" + _port; }
        }

        public ICredentials Credentials { get; set; }

        public Uri GetProxy(Uri destination)
        {
            return _proxy == null ? destination : _proxy.GetProxy(destination);
        }

        public bool IsBypassed(Uri host)
        {
            return _proxy == null || _proxy.IsBypassed(host);
        }
    }
}
