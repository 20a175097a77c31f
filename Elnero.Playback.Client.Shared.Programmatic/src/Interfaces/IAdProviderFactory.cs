/*
 * Builds ad providers from an ad server configuration, with optional request payload logging, or
 * from a plain generic ad server URL, each with a logger.
 */
using Elnero.Playback.Client.Shared.Logging;
using Elnero.Playback.Client.Shared.Programmatic.Models;

namespace Elnero.Playback.Client.Shared.Programmatic.Interfaces
{
    public interface IAdProviderFactory
    {
        IAdProvider Create(AdServerConfiguration adServer, ILogger logger);
        IAdProvider Create(AdServerConfiguration adServer, ILogger logger, bool showAdServingRequestPayload = false);
        IAdProvider Create(string genericAdServerUrl, ILogger logger);
    }
}
