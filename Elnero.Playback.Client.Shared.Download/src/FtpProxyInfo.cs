/*
 * Immutable, serializable set of proxy settings for FTP connections, filled once by the
 * constructor.
 */
using System;
using connectivity = Elnero.Playback.Client.Shared.Download.Interfaces;

namespace Elnero.Playback.Client.Shared.Download
{
    [Serializable]
    public class FtpProxyInfo : connectivity.IFtpProxyInfo
    {
        public FtpProxyInfo(String host, Int32 port, String username, String password)
        {
            // ProxyType is fixed to this value whatever the arguments; only host, port and
            // credentials vary.
            ProxyType = "Http1.1";
            Host = host;
            Port = port;
            Username = username;
            Password = password;
        }

        public String ProxyType { get; }

        public String Host { get; }

        public Int32 Port { get; }

        public String Username { get; }

        public String Password { get; }
    }
}
