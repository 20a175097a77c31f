/*
 * Hosts the FTP downloader objects over a .NET Remoting TCP channel. The channel accepts local
 * calls only, and the process blocks forever so the service stays up.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;

namespace Elnero.Splash.Player.FtpDownloader
{
    class Program
    {
        static void Main(string[] args)
        {
            // Remoted objects keep a six-hour lease, and each call renews it to six hours.
            System.Runtime.Remoting.Lifetime.LifetimeServices.LeaseTime = TimeSpan.FromHours(6);
            System.Runtime.Remoting.Lifetime.LifetimeServices.RenewOnCallTime = TimeSpan.FromHours(6);

            // The port comes from the ftpdownloaderPort app setting, or 9185 when it is absent.
            // Parsing is culture-invariant, and a non-numeric value throws.
            int port = int.Parse(ConfigurationManager.AppSettings["ftpdownloaderPort"] ?? "9185", CultureInfo.InvariantCulture);
            // Deserialisation uses the Low type filter level and does not require exact version
            // binding.
            var acceptedObjectGraphSecurityLevels = new Dictionary<string, string> {{"includeVersions", "false"}, {"typeFilterLevel", "Low" }, {"strictBinding", "false" } };
            var binaryServerFormatterSinkProvider = new BinaryServerFormatterSinkProvider(acceptedObjectGraphSecurityLevels, Array.Empty<object>());
            var channelProperties = new Dictionary<string, object>
            {
                {"name", "elnero.remote.ftp-downloader"},
                {"port", port},
                {"rejectRemoteRequests", true}
            };
            var channel = new TcpServerChannel(channelProperties, binaryServerFormatterSinkProvider);
            ChannelServices.RegisterChannel(channel, false);

            // SingleCall creates a new downloader for every call, while the helper factory is one
            // shared Singleton.
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(FluentFtpFileDownloadProcessor),
                "fluentDownloader", WellKnownObjectMode.SingleCall);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(FtpHelperFactory), "helperFactory", WellKnownObjectMode.Singleton);

            Console.WriteLine("Listening on {0}", channel.GetChannelUri());
            Console.WriteLine("Available downloader urls are {0}",
                string.Join(" || ", channel.GetUrlsForUri("fluentDownloader")));
            Console.WriteLine("Available helper urls are {0}",
                string.Join(" || ", channel.GetUrlsForUri("helperFactory")));

            ManualResetEvent mre = new ManualResetEvent(false);
            // Nothing ever sets this event, so Main never returns and the channel keeps listening.
            mre.WaitOne();
        }
    }
}
