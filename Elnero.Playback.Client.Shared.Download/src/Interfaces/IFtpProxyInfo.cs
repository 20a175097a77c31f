/*
 * FTP proxy settings, which the out-of-process processor copies into its remote request.
 */
namespace Elnero.Playback.Client.Shared.Download.Interfaces
{
    public interface IFtpProxyInfo
    {
        string ProxyType { get; }
        string Host { get; }
        int Port { get; }
        string Username { get; }
        string Password { get; }

    }
}
