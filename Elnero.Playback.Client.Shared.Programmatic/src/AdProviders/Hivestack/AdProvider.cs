/*
 * Extends the generic VAST provider for Hivestack and overrides only the output step and the
 * candidate creative request. GenerateOutput builds one Ad per VastInfo from its media files,
 * impression URLs, tracking events and forward-and-store extension data, then picks the media file
 * that best fits the zone. The candidate creative request puts the zone ID into the configured URL
 * template and hands the JSON reply to ExtensionJsonConverter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elnero.Playback.Client.Shared.Communication.Interfaces;
using Elnero.Playback.Client.Shared.Logging;
using Elnero.Playback.Client.Shared.Programmatic.AdProviders.GenericVast;
using Elnero.Playback.Client.Shared.Programmatic.Helpers;
using Elnero.Playback.Client.Shared.Programmatic.Interfaces;
using Elnero.Playback.Client.Shared.Programmatic.Models;
using Elnero.Playback.Client.Shared.Programmatic.Vast.Helpers;
using Elnero.Playback.Client.Shared.Programmatic.Vast.Interfaces;

namespace Elnero.Playback.Client.Shared.Programmatic.AdProviders.Hivestack
{
    public sealed class AdProvider : GenericVast.AdProvider
    {
        /// <summary>
        /// Set as AdProviderName on every Ad this provider builds.
        /// </summary>
        internal static string Name = "Hivestack";

        public AdProvider(string adRequestEndpointUrl, string candidateCreativeEndpointUrl, IVastMediaHunter vastMediaHunter, IHttpHelper httpHelper, ILogger logger,
            bool showAdServingRequestPayload = false)
            : base(adRequestEndpointUrl, candidateCreativeEndpointUrl, vastMediaHunter, httpHelper, logger,
                showAdServingRequestPayload)
        {
        }

        protected override IEnumerable<Ad> GenerateOutput(IEnumerable<VastInfo> vastInfos, PlaybackContext context)
        {
            var output = new List<Ad>();

            foreach (var vastInfo in vastInfos)
            {
                var ad = new Ad
                {
                    Id = vastInfo.Id,
                    MediaFiles = vastInfo.MediaFiles.Select(x =>
                    {
                        var media = new Models.MediaFile
                        {
                            FileUrn = ProgrammaticHelper.GetFileUrnFromUrl(x.Url, x.ApiFramework),
                            IsVpaid = ProgrammaticHelper.IsVpaid(x.ApiFramework),
                            Width = x.Width ?? context.Zone.Width,
                            Height = x.Height ?? context.Zone.Height,
                            DurationMs = x.DurationMs,
                            Url = x.Url,
                            ApiFramework = x.ApiFramework,
                            BitRate = x.BitRate,
                            Codec = x.Codec,
                            MaintainAspectRatio = x.MaintaintAspectRatio,
                            MimeType = x.MimeType,
                            Scalable = x.Scalable
                        };

                        return media;
                    }).ToList(),
                    ImpressionUrls = vastInfo.ImpressionUrls.ToList(),
                    TrackingEvents = vastInfo.TrackingEvents.Select(x =>
                    {
                        return new TrackingEvent
                        {
                            Type = ModelMapper.ConvertFrom(x.@event),
                            Url = x.Value
                        };
                    }).ToList(),
                    ForwardAndStore = VastExtensionXmlConverter.Convert(vastInfo.Extensions),
                    AdProviderName = Name
                };

                // This runs after the object initializer because PickBestFit reads the MediaFiles
                // list built just above, judged against the zone's width and height.
                ad.SelectedMediaFile = ProgrammaticHelper.PickBestFit(ad.MediaFiles, context.Zone.Width, context.Zone.Height);

                output.Add(ad);
            }

            return output;
        }

        /// <summary>
        /// Fetches the configured URL exactly as given, with no placeholder replacement and no
        /// extra headers, and returns the raw JSON text.
        /// </summary>
        public string SendCandidateCreativeRequest()
        {
            return _httpHelper.Get(_candidateCreativeEndpointUrl, "application/json", null);
        }

        /// <summary>
        /// The last-sent timestamp is ignored, and the result always carries 0 as its timestamp.
        /// </summary>
        public override CreativesAndTimestamp SendCandidateCreativeRequest(ZoneContext context, IDictionary<string, string> headers, long ignored)
        {
            // The [unit_id] placeholder becomes the lowercased zone ID. For example, a template
            // ending in /units/[unit_id] ends in /units/ followed by that ID.
            var url = _candidateCreativeEndpointUrl.Replace("[unit_id]", context.ZoneID.ToString().ToLower());
            
            _logger.Debug("Sending candidate creative request for hivestack " + url);
            var jsonContent = _httpHelper.Get(url, "application/json", headers);
            _logger.Debug("Sent candidate creative request for hivestack " + url);

            return new CreativesAndTimestamp(ExtensionJsonConverter.DeserializeCandidateCreativeRequest(jsonContent), 0);
        }
    }
}
