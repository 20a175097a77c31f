using System.Net;

namespace Elnero.Playback.Client.Shared.Communication.Interfaces
{
    public interface IWebProxyConfiguration : IWebProxy
    {
        /// <summary>
        /// True when a proxy is switched on and has a host and a port.
        /// </summary>
        bool IsProxyValid();

        /// <summary>
        /// The proxy as an absolute address, e.g. "http://proxy:8080".
        /// </summary>
        string ProxyAddressString { get; }
    }
}
