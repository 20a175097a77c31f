/*
 * Hands out a new FluentFtpHelper on each GetFtpHelper call, each holding the configuration last
 * passed to SetConfiguration. Until SetConfiguration is first called, that configuration is null.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Services;
using Elnero.Playback.Client.Shared.Download.RemoteDownloader.Ftp;

namespace Elnero.Splash.Player.FtpDownloader
{
    internal class FtpHelperFactory : MarshalByRefObject, IRemoteFtpHelperFactory
    {
        private FtpHelperConfiguration _helperConfiguration;
        
        public IRemoteFtpHelper GetFtpHelper()
        {
            return new FluentFtpHelper(_helperConfiguration);
        }

        public void SetConfiguration(FtpHelperConfiguration helperConfiguration)
        {
            _helperConfiguration = helperConfiguration;
        }
    }
}
