/*
 * Builds the processor for one file from the shared configuration, rate limiter and logger.
 */
using Elnero.Playback.Client.Shared.Download.Models;
using Elnero.Playback.Client.Shared.Logging;

namespace Elnero.Playback.Client.Shared.Download.Interfaces
{
    public interface IDownloadProcessorFactory
    {
        IFileDownloadProcessor Create(FileDownload file, IFileDownloadProcessorConfiguration config, IRateLimiter fileDownloadLimiters, ILogger logger);
    }
}
