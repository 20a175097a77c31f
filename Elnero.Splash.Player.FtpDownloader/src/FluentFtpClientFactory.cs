/*
 * Creates FluentFTP clients for plain FTP or FTPS, optionally through an HTTP/1.1 proxy. The
 * public Create chooses secure or plain. The secure path probes a GnuTLS client, but the GnuTLS
 * builder always throws. The probe therefore returns null, and every FTPS client gets explicit TLS
 * configured on a plain client.
 */
using System;
using System.Net;
using System.Security.Authentication;
using FluentFTP;
using FluentFTP.Proxy.SyncProxy;

namespace Elnero.Splash.Player.FtpDownloader
{
    internal class FluentFtpClientFactory
    {
        public IFtpClient Create(string host, string username, string password, string proxyHost, int proxyPort,
            string proxyUsername, string proxyPassword, Elnero.Playback.Client.Shared.Download.RemoteDownloader.Ftp.FtpEncryption encryptionMode)
        {
            if (encryptionMode == Elnero.Playback.Client.Shared.Download.RemoteDownloader.Ftp.FtpEncryption.Ftps)
            {
                return CreateSecure(host, username, password, proxyHost, proxyPort, proxyUsername, proxyPassword);
            }

            return Create(host, username, password, proxyHost, proxyPort, proxyUsername, proxyPassword);
        }

        private IFtpClient CreateSecure(string host, string username, string password, string proxyHost, int proxyPort, string proxyUsername, string proxyPassword)
        {
            // Only a probe result of true picks GnuTLS. Null, which is what any exception during
            // the probe produces, falls back.
            bool? isGnuTlsUsable = CanUseGnuTls(host, username, password, proxyHost, proxyPort, proxyUsername, proxyPassword);
            if (isGnuTlsUsable == true)
            {
                return CreateSecureWithGnuTls(host, username, password, proxyHost, proxyPort, proxyUsername, proxyPassword);
            }

            return CreateSecureWithoutGnuTls(host, username, password, proxyHost, proxyPort, proxyUsername, proxyPassword);
        }

        private bool? CanUseGnuTls(string host, string username, string password, string proxyHost, int proxyPort, string proxyUsername, string proxyPassword)
        {
            try
            {
                // The probe opens and closes a real connection to the server before the client
                // that is returned is built.
                using (var client = CreateSecureWithGnuTls(host, username, password, proxyHost, proxyPort, proxyUsername, proxyPassword))
                {
                    client.Connect();
                    client.Disconnect();
                    return true;
                }
            }
            catch (Exception)
            {
                // Some other exception may have been thrown, like NotImplementedException
                // This doesn't really matters since this codepath is only run to check
                // if GnuTLS can be used, an exception would mean GnuTLS cannot be used.
                return null;
            }
        }

        private IFtpClient CreateSecureWithGnuTls(string host, string username, string password, string proxyHost, int proxyPort, string proxyUsername, string proxyPassword)
        {
            // FluentFTP.GnuTLS is not available here: the probe falls back to the .NET SslStream path.
            throw new NotSupportedException("FluentFTP.GnuTLS is not available");
        }

        private IFtpClient CreateSecureWithoutGnuTls(string host, string username, string password, string proxyHost, int proxyPort, string proxyUsername,
            string proxyPassword)
        {
            var client = Create(host, username, password, proxyHost, proxyPort, proxyUsername, proxyPassword);
            // Explicit mode starts on the normal control connection and then upgrades to TLS.
            client.Config.EncryptionMode = FtpEncryptionMode.Explicit;
            // Limits the handshake to TLS 1.0, 1.1 and 1.2.
            client.Config.SslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
            // False means certificates are not accepted unconditionally.
            client.Config.ValidateAnyCertificate = false;
            return client;
        }

        private IFtpClient Create(string host, string username, string password, string proxyHost, int proxyPort,
            string proxyUsername, string proxyPassword)
        {
            // A proxy is used only when proxyHost is non-null and the port is positive. Otherwise
            // the client connects directly.
            if (proxyHost != null && proxyPort > 0)
            {
                var ftpProxyProfile = CreateProxyInfo(proxyHost, proxyPort, proxyUsername, proxyPassword);
                var client = CreateClientWithProxy(ftpProxyProfile);
                client.Host = host;
                client.Credentials = new NetworkCredential(username, password);
                return client;
            }

            return new FtpClient(host, username, password);
        }

        private FtpProxyProfile CreateProxyInfo(string proxyHost, int proxyPort, string proxyUsername,
            string proxyPassword)
        {
            var info = new FtpProxyProfile {ProxyHost = proxyHost, ProxyPort = proxyPort};
            SetProxyCredentials(proxyUsername, proxyPassword, info);
            return info;
        }

        private void SetProxyCredentials(string proxyUsername, string proxyPassword, FtpProxyProfile info)
        {
            var hasProxyUsername = !string.IsNullOrEmpty(proxyUsername);
            var hasProxyPassword = !string.IsNullOrEmpty(proxyPassword);
            // Proxy credentials are set only when both username and password are non-empty; with
            // either missing, the proxy is used without them.
            if (hasProxyUsername && hasProxyPassword)
            {
                info.ProxyCredentials = new NetworkCredential(proxyUsername, proxyPassword);
            }
        }

        /// <summary>
        /// Virtual, so a derived class can supply a different proxy client.
        /// </summary>
        protected virtual IFtpClient CreateClientWithProxy(FtpProxyProfile info)
        {
            return new FtpClientHttp11Proxy(info);
        }
    }
}
