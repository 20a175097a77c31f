/*
 * Chooses a download processor for a file download from its concrete type and the configuration
 * flags. The proxy supplied at construction reaches only the plain HTTP processor. Behind a cloud
 * extender, HTTP and FTP downloads share one generic processor; otherwise FTP picks out-of-process
 * FluentFTP, in-process FluentFTP or the default FTP processor.
 */
using System;
using System.Net;
using Elnero.Playback.Client.Shared.Communication.Ftp;
using Elnero.Playback.Client.Shared.Download.DownloadProcessors;
using Elnero.Playback.Client.Shared.Download.Interfaces;
using Elnero.Playback.Client.Shared.Download.Models;
using Elnero.Playback.Client.Shared.Logging;

namespace Elnero.Playback.Client.Shared.Download
{
    public class DownloadProcessorFactory : IDownloadProcessorFactory
    {
        private IWebProxy _webProxyConfiguration;

        public DownloadProcessorFactory(IWebProxy webProxyConfiguration)
        {
            _webProxyConfiguration = webProxyConfiguration;
        }

        public IFileDownloadProcessor Create(FileDownload file, IFileDownloadProcessorConfiguration config, IRateLimiter fileDownloadLimiters, ILogger logger)
        {
            // The cloud-extender flag is checked before the type checks, so when it is set, no
            // HTTP or FTP-specific processor is built and the proxy is not used.
            if(config.IsBehindCloudExtender)
            {
                var httpFile = file as HttpFileDownload;
                if(httpFile != null) return new CloudExtenderFileDownloadProcessor<HttpFileDownload>(httpFile, config, fileDownloadLimiters, logger);

                var ftpFile = file as FtpFileDownload;
                if(ftpFile != null) return new CloudExtenderFileDownloadProcessor<FtpFileDownload>(ftpFile, config, fileDownloadLimiters, logger);

                throw new NotImplementedException("File Download Processor not implemented.");
            }

            var httpFileDownload = file as HttpFileDownload;
            if(httpFileDownload != null) return new HttpFileDownloadProcessor(httpFileDownload, config, fileDownloadLimiters, logger, _webProxyConfiguration);

            var ftpFileDownload = file as FtpFileDownload;
            if(ftpFileDownload != null)
            {
                // Out-of-process needs both FluentFTP flags and .NET Framework 4.7. For example,
                // with both flags true but no framework, it falls back to
                // FluentFtpFileDownloadProcessor.
                if(config.UseFluentFtp && config.UseOutOfProcessFluentFtp && DotNetFramework47.IsInstalled) return new OutOfProcessFtpFileDownloadProcessor(ftpFileDownload, config, fileDownloadLimiters, logger);
                else if(config.UseFluentFtp) return new FluentFtpFileDownloadProcessor(ftpFileDownload, config, fileDownloadLimiters, logger);
                else return new FtpFileDownloadProcessor(ftpFileDownload, config, fileDownloadLimiters, logger);
            }

            // A null file also lands here, because both as casts yield null.
            throw new NotImplementedException("File Download Processor not implemented.");
        }
    }
}
