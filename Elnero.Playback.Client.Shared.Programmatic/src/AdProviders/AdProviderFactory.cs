/*
 * Builds ad providers from ad server configurations. A configuration whose Name matches one of two
 * provider types' Name gets that provider, wired with the configured URLs, a helper from the
 * injected helper factory and the logger. Any other name throws. The payload flag lives on the
 * factory instance, so the three-argument overload sets it for that call and every later call. The
 * URL-only overload builds a generic VAST provider with the flag off.
 */
using System;
using System.Net;
using Elnero.Playback.Client.Shared.Communication.Http;
using Elnero.Playback.Client.Shared.Communication.Interfaces;
using Elnero.Playback.Client.Shared.Logging;
using Elnero.Playback.Client.Shared.Programmatic.AdProviders.GenericVast;
using Elnero.Playback.Client.Shared.Programmatic.Interfaces;
using Elnero.Playback.Client.Shared.Programmatic.Models;
using Elnero.Playback.Client.Shared.Programmatic.Vast.Helpers;
using HivestackAdProvider = Elnero.Playback.Client.Shared.Programmatic.AdProviders.Hivestack.AdProvider;
using ReachAdProvider = Elnero.Playback.Client.Shared.Programmatic.AdProviders.Reach.AdProvider;

namespace Elnero.Playback.Client.Shared.Programmatic.AdProviders
{
    public class AdProviderFactory : IAdProviderFactory
    {
        private readonly IHttpHelperFactory _helperFactory;
        private readonly IWebProxy _webProxyConfiguration;
        /// <summary>
        /// Read by every two-argument Create call on this instance. Once the three-argument
        /// overload sets it, it stays set for later calls, which matters if the factory is shared.
        /// </summary>
        internal bool ShowAdServingRequestPayload;

        public AdProviderFactory(IHttpHelperFactory helperFactory, IWebProxy webProxyConfiguration)
        {
            _helperFactory = helperFactory;
            _webProxyConfiguration = webProxyConfiguration;
        }

        public IAdProvider Create(AdServerConfiguration adServer, ILogger logger)
        {
            // The same helper goes to both the media hunter and the provider, and it is fetched
            // even when the name turns out to be unknown.
            IHttpHelper helper = _helperFactory.GetHttpHelper();

            // Names are compared with ordinal, case-sensitive string equality, so a name that
            // differs only in letter case falls through to the exception.
            if (adServer.Name == HivestackAdProvider.Name)
            {
                return new HivestackAdProvider(
                    adServer.AdRequestUrl,
                    adServer.CreativePreCachingUrl,
                    new VastMediaHunter(helper, _webProxyConfiguration, logger, ShowAdServingRequestPayload),
                    helper,
                    logger,
                    ShowAdServingRequestPayload);
            }

            // Unlike the first type, this provider gets the API key and no media hunter.
            if (adServer.Name == ReachAdProvider.Name)
            {
                return new ReachAdProvider(
                    adServer.ApiKey,
                    adServer.AdRequestUrl,
                    adServer.CreativePreCachingUrl,
                    helper,
                    logger,
                    ShowAdServingRequestPayload);
            }

            throw new Exception($"Unknown ad server {adServer.Name}. It should be either {HivestackAdProvider.Name} or {ReachAdProvider.Name}");
        }

        public IAdProvider Create(AdServerConfiguration adServer, ILogger logger, bool showAdServingRequestPayload)
        {
            ShowAdServingRequestPayload = showAdServingRequestPayload;

            return Create(adServer, logger);
        }
        
        /// <summary>
        /// Ignores ShowAdServingRequestPayload and always passes false, an empty pre-caching URL
        /// and a media hunter built without the logger or the flag.
        /// </summary>
        public IAdProvider Create(string genericAdServerUrl, ILogger logger)
        {
            var helper = _helperFactory.GetHttpHelper();
            return new AdProvider(genericAdServerUrl, string.Empty,
                    new VastMediaHunter(helper, _webProxyConfiguration),
                    helper,
                    logger,
                    false);
        }
    }
}
