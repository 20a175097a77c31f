using FluentFTP;
using Elnero.Playback.Client.Shared.Download.RemoteDownloader.Ftp;

namespace Elnero.Playback.Client.Shared.Communication.Ftp.FluentFtp
{
    /// <summary>
    /// The FtpDownloader program's client factory (its source is compiled into this assembly),
    /// for plain FTP clients with or without an HTTP 1.1 proxy.
    /// </summary>
    public class FluentFtpClientFactory : IFluentFtpClientFactory
    {
        private readonly Elnero.Splash.Player.FtpDownloader.FluentFtpClientFactory _factory = new Elnero.Splash.Player.FtpDownloader.FluentFtpClientFactory();

        public IFtpClient Create(string host, string username, string password, string proxyHost, int proxyPort, string proxyUsername, string proxyPassword)
        {
            return _factory.Create(host, username, password, proxyHost, proxyPort, proxyUsername, proxyPassword, FtpEncryption.None);
        }
    }
}
