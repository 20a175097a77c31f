/*
 * Requests VAST ads for one playback zone and turns them into Ad models. SendAdRequest puts the
 * zone ID into the endpoint template and asks GetAdRequestContent for an optional JSON body of
 * slave zone IDs. FetchVastAds passes both to the VAST media hunter, and GenerateOutput copies
 * each VAST entry into an Ad, using the zone's size for missing media sizes and picking a best-fit
 * media file. Any failure along this path is logged and gives an empty list instead of an
 * exception.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using Elnero.Playback.Client.Shared.Communication.Interfaces;
using Elnero.Playback.Client.Shared.Logging;
using Elnero.Playback.Client.Shared.Programmatic.AdProviders.GenericVast.Models;
using Elnero.Playback.Client.Shared.Programmatic.Helpers;
using Elnero.Playback.Client.Shared.Programmatic.Interfaces;
using Elnero.Playback.Client.Shared.Programmatic.Models;
using Elnero.Playback.Client.Shared.Programmatic.Vast.Helpers;
using Elnero.Playback.Client.Shared.Programmatic.Vast.Interfaces;
using Newtonsoft.Json;
using MediaFile = Elnero.Playback.Client.Shared.Programmatic.Models.MediaFile;
using TrackingEvent = Elnero.Playback.Client.Shared.Programmatic.Models.TrackingEvent;

#endregion

namespace Elnero.Playback.Client.Shared.Programmatic.AdProviders.GenericVast
{
    public partial class AdProvider : IAdProvider
    {
        /// <summary>
        /// Static and writable; every Ad built by GenerateOutput gets this value as its
        /// AdProviderName.
        /// </summary>
        internal static string Name = "GenericVast";

        protected readonly string _adRequestEndpointUrl;
        protected readonly string _candidateCreativeEndpointUrl;
        protected readonly ILogger _logger;
        protected readonly IVastMediaHunter _vastMediaHunter;
        protected readonly IHttpHelper _httpHelper;

        /// <summary>
        /// When true, FetchVastAds logs the request body at Info level, or notes that it is empty.
        /// </summary>
        internal bool _showAdServingRequestPayload;

        public AdProvider(string adRequestEndpointUrl, string candidateCreativeEndpointUrl,
            IVastMediaHunter vastMediaHunter, IHttpHelper httpHelper, ILogger logger, bool showAdServingRequestPayload = false)
        {
            _adRequestEndpointUrl = adRequestEndpointUrl;
            _candidateCreativeEndpointUrl = candidateCreativeEndpointUrl;
            _vastMediaHunter = vastMediaHunter;
            _httpHelper = httpHelper;
            _logger = logger;
            _showAdServingRequestPayload = showAdServingRequestPayload;
        }

        public virtual IEnumerable<Ad> SendAdRequest(PlaybackContext context, IDictionary<string, string> headers)
        {
            try
            {
                // Replaces the literal "[unit_id]" placeholder with the lowercased zone ID; a
                // template without the placeholder is used unchanged. A null Zone throws here, and
                // the catch below handles it.
                var endpoint = _adRequestEndpointUrl.Replace("[unit_id]", context.Zone.ZoneID.ToString().ToLower());
                var content = GetAdRequestContent(context);
                var ads = FetchVastAds(endpoint, headers, content);
                _logger.Debug("Sent vast on " + endpoint);
                // GenerateOutput materialises its results, so errors during mapping also surface
                // inside this try and end in the empty result.
                return GenerateOutput(ads, context).ToList();
            }
            catch (Exception ex)
            {
                _logger.Error("SendAdRequest error", ex);
                // Callers cannot tell a failed request from a response with no ads, because both
                // give an empty sequence.
                return Enumerable.Empty<Ad>();
            }
        }

        protected virtual AdRequestContent GetAdRequestContent(PlaybackContext context)
        {
            // Returns null when the zone is missing or has no slave zone IDs, and FetchVastAds
            // then sends the request without a body.
            if (context.Zone?.SlaveZoneIDs != null && context.Zone.SlaveZoneIDs.Any())
            {
                return new AdRequestContent
                {
                    Unit_uuids = context.Zone.SlaveZoneIDs
                };
            }

            return null;
        }

        protected virtual IEnumerable<VastInfo> FetchVastAds(string endpointUrl, IDictionary<string, string> headers, AdRequestContent content)
        {
            try
            {
                _logger.Debug("Calling vast on " + endpointUrl);

                if (content == null)
                {
                    if (_showAdServingRequestPayload)
                    {
                        _logger.Info("Request Payload: Empty");
                    }

                    return _vastMediaHunter.GetVastInfo(endpointUrl, headers);
                }

                // Serialises with Newtonsoft defaults and keeps the property name as written, so
                // the body looks like {"Unit_uuids":["<guid>", ...]}.
                var payload = JsonConvert.SerializeObject(content);

                if (_showAdServingRequestPayload)
                {
                    _logger.InfoFormat("Request Payload: \n{0}", payload);
                }

                return _vastMediaHunter.GetVastInfo(endpointUrl, headers, payload, "application/json; charset=UTF-8");
            }
            catch (MediaUnreachableException)
            {
                // Only an unreachable media source is absorbed here, as no VAST info; other
                // exceptions go on to the catch in SendAdRequest.
                return Enumerable.Empty<VastInfo>();
            }
        }

        protected virtual IEnumerable<Ad> GenerateOutput(IEnumerable<VastInfo> vastInfos, PlaybackContext context)
        {
            // Builds one Ad per VAST entry. Media width and height fall back to the zone's size
            // when the VAST entry omits them, so a file with no width in a 1920-wide zone gets
            // Width 1920.
            return vastInfos.Select(x => new Ad
            {
                Id = x.Id,

                MediaFiles = x.MediaFiles
                    .Select(y => new MediaFile
                    {
                        FileUrn = ProgrammaticHelper.GetFileUrnFromUrl(y.Url, y.ApiFramework),
                        IsVpaid = ProgrammaticHelper.IsVpaid(y.ApiFramework),
                        Width = y.Width ?? context.Zone.Width,
                        Height = y.Height ?? context.Zone.Height,
                        DurationMs = y.DurationMs,
                        Url = y.Url,
                        ApiFramework = y.ApiFramework,
                        BitRate = y.BitRate,
                        Codec = y.Codec,
                        MaintainAspectRatio = y.MaintaintAspectRatio,
                        MimeType = y.MimeType,
                        Scalable = y.Scalable
                    }).ToList(),

                ImpressionUrls = x.ImpressionUrls.ToList(),

                TrackingEvents = x.TrackingEvents
                    .Select(t => new TrackingEvent
                    {
                        Type = ModelMapper.ConvertFrom(t.@event),
                        Url = t.Value,
                    }).ToList(),

                ForwardAndStore = null,
                AdProviderName = Name

            }).Select(x =>
            {
                // Runs after MediaFiles is built, so the zone-size fallbacks above take part in
                // the best-fit choice against the zone's width and height.
                x.SelectedMediaFile = ProgrammaticHelper.PickBestFit(x.MediaFiles, context.Zone.Width, context.Zone.Height);
                return x;

            }).ToList();
        }
    }
}
