using System;
using System.Configuration;
using Elnero.Playback.Client.Shared.Logging;
using Remote = Elnero.Playback.Client.Shared.Download.RemoteDownloader.Ftp;

namespace Elnero.Playback.Client.Shared.Communication.Ftp
{
    /// <summary>
    /// Gives FluentFTP helpers: in this process, or with UseOutOfProcessFluentFtp from the
    /// FtpDownloader program's "helperFactory" over .NET Remoting. Both are the FtpDownloader's
    /// FluentFtpHelper.
    /// </summary>
    public class FtpHelperFactory : IFtpHelperFactory
    {
        private static readonly string HelperFactoryUrl = "tcp://localhost:"
                                                          + (ConfigurationManager.AppSettings["ftpdownloaderPort"] ?? "9185") + "/helperFactory";

        private readonly ILogger _logger;
        private readonly FtpHelperConfiguration _configuration;

        public FtpHelperFactory(ILogger logger, FtpHelperConfiguration configuration)
        {
            _logger = logger;
            _configuration = configuration;
        }

        public IFtpHelper GetFtpHelper()
        {
            Remote.IRemoteFtpHelperFactory factory;
            if (_configuration.UseOutOfProcessFluentFtp)
            {
                _logger.InfoFormat("Using the out of process FTP helper at [{0}]", HelperFactoryUrl);
                factory = (Remote.IRemoteFtpHelperFactory)Activator.GetObject(typeof(Remote.IRemoteFtpHelperFactory), HelperFactoryUrl);
            }
            else
            {
                factory = new Elnero.Splash.Player.FtpDownloader.FtpHelperFactory();
            }

            factory.SetConfiguration(new Remote.FtpHelperConfiguration
            {
                UseModify = _configuration.UseModify,
                ProxyHost = _configuration.ProxyHost,
                ProxyPort = _configuration.ProxyPort,
                ProxyUsername = _configuration.ProxyUsername,
                ProxyPassword = _configuration.ProxyPassword,
                WithExtraLogs = _configuration.WithExtraLogs
            });

            return new RemoteFtpHelperAdapter(factory.GetFtpHelper());
        }
    }
}
