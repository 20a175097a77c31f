using Elnero.Playback.Client.Shared.Communication.Interfaces;
using Elnero.Playback.Client.Shared.Extensions;
using Elnero.Playback.Client.Shared.Logging;
using Elnero.Playback.Client.Shared.Programmatic.Vast.Interfaces;
using Elnero.Playback.Client.Shared.Programmatic.Vast.Models;
using Elnero.Playback.Client.Shared.Programmatic.Vast.Serializers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Elnero.Playback.Client.Shared.Programmatic.Vast.Helpers
{
    /// <summary>
    ///     Fetches a VAST document from an ad server and follows its wrappers to the inline ads.
    /// </summary>
    public class VastMediaHunter : IVastMediaHunter
    {
        /// <summary>
        ///     How many wrappers are followed before an ad is given up (VAST recommends five).
        /// </summary>
        public const int MaxRedirectCount = 5;

        private readonly IHttpHelper _httpHelper;
        private readonly IWebProxy _webProxy;
        private readonly ILogger _logger;
        private readonly bool _showAdServingRequestPayload;

        public VastMediaHunter(IHttpHelper httpHelper, IWebProxy webProxy)
            : this(httpHelper, webProxy, LogManager.GetLogger(typeof(VastMediaHunter)), false)
        {
        }

        public VastMediaHunter(IHttpHelper httpHelper, IWebProxy webProxy, ILogger logger, bool showAdServingRequestPayload)
        {
            _httpHelper = httpHelper;
            _webProxy = webProxy;
            _logger = logger;
            _showAdServingRequestPayload = showAdServingRequestPayload;
        }

        public List<VastInfo> GetVastInfo(string endpointUrl, IDictionary<string, string> headers, int redirectCount = 0)
        {
            return GetVastInfo(endpointUrl, headers, null, null, redirectCount);
        }

        /// <summary>
        ///     GETs the VAST (POSTs <paramref name="data"/> when given) and returns its inline ads, each carrying the
        ///     impressions, tracking events and extensions of the wrappers that led to it.
        /// </summary>
        /// <exception cref="MediaUnreachableException">The ad server could not be reached.</exception>
        /// <exception cref="MalformedVastException">The answer is not a usable VAST document.</exception>
        public List<VastInfo> GetVastInfo(string endpointUrl, IDictionary<string, string> headers, string data, string contentType, int redirectCount = 0)
        {
            var xml = Fetch(endpointUrl, headers, data, contentType);
            if (xml.IsNullOrWhiteSpace())
            {
                _logger.Info("No VAST content from " + endpointUrl);
                return new List<VastInfo>();
            }

            if (_showAdServingRequestPayload)
            {
                _logger.InfoFormat("VAST Response: \n{0}", xml);
            }

            VAST vast;
            try
            {
                vast = VastAdSerializer.Deserialize(xml);
            }
            catch (InvalidOperationException ex)
            {
                throw new MalformedVastException("VAST from " + endpointUrl + " can't be read: " + (ex.InnerException ?? ex).Message, ex);
            }

            var output = new List<VastInfo>();
            foreach (var info in VastParser.Parse(vast))
            {
                if (!info.IsWrapper)
                {
                    output.Add(info);
                    continue;
                }

                if (redirectCount >= MaxRedirectCount)
                {
                    _logger.WarnFormat("VAST wrapper {0} not followed: more than {1} redirects.", info.RedirectUrl, MaxRedirectCount);
                    continue;
                }

                _logger.Debug("Following VAST wrapper to " + info.RedirectUrl);
                foreach (var inner in GetVastInfo(info.RedirectUrl, headers, redirectCount + 1))
                {
                    inner.ImpressionUrls.InsertRange(0, info.ImpressionUrls);
                    inner.TrackingEvents.InsertRange(0, info.TrackingEvents);
                    inner.Extensions.InsertRange(0, info.Extensions);
                    output.Add(inner);
                }
            }

            return output;
        }

        private string Fetch(string url, IDictionary<string, string> headers, string data, string contentType)
        {
            try
            {
                return data == null
                    ? _httpHelper.Get(url, "text/xml", headers)
                    : _httpHelper.Post(url, contentType, data, headers);
            }
            catch (Exception ex) when (ex is WebException || ex is IOException || ex is SocketException || ex is TimeoutException)
            {
                throw new MediaUnreachableException("VAST could not be fetched from " + url, ex);
            }
        }
    }
}
