using FluentFTP;

namespace Elnero.Playback.Client.Shared.Communication.Ftp.FluentFtp
{
    public interface IFluentFtpClientFactory
    {
        IFtpClient Create(string host, string username, string password, string proxyHost, int proxyPort, string proxyUsername, string proxyPassword);
    }
}
