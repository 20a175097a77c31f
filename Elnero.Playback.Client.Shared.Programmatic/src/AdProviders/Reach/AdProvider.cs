/*
 * Requests ads and candidate creatives from the Reach service as JSON. SendAdRequest builds a
 * request body from the playback context, posts it, reads the ad_response object and turns it into
 * a single Ad whose media file is chosen for the zone. SendCandidateCreativeRequest puts the zone
 * ID, the API key and an active-since timestamp into a URL template, then returns the listed
 * creative URLs with the server's processing timestamp. Both requests carry the API key, so
 * MaskApiKey hides it in the URLs and payloads that get logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elnero.Playback.Client.Shared.Communication.Interfaces;
using Elnero.Playback.Client.Shared.Logging;
using Elnero.Playback.Client.Shared.Programmatic.AdProviders.Reach.Models;
using Elnero.Playback.Client.Shared.Programmatic.Helpers;
using Elnero.Playback.Client.Shared.Programmatic.Interfaces;
using Elnero.Playback.Client.Shared.Programmatic.Models;
using Hyena;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Elnero.Playback.Client.Shared.Programmatic.AdProviders.Reach
{
    public sealed class AdProvider : IAdProvider
    {
        public static string Name = "Reach";

        private readonly string _apiKey;
        private readonly string _adRequestEndpointUrl;
        private readonly string _candidateCreativeEndpointUrl;
        private readonly ILogger _logger;
        private readonly IHttpHelper _httpHelper;
        private readonly bool _showAdServingRequestPayload;

        /// <summary>
        /// A new settings object is built on every read. NullValueHandling.Ignore leaves
        /// null-valued properties out of the serialized request instead of writing them as null.
        /// </summary>
        private static JsonSerializerSettings SerializerSettings
        {
            get
            {
                return new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                };
            }
        }

        public AdProvider(string apiKey, string adRequestEndpointUrl, string candidateCreativeEndpointUrl,
            IHttpHelper httpHelper, ILogger logger, bool showAdServingRequestPayload = false)
        {
            _apiKey = apiKey;
            _adRequestEndpointUrl = adRequestEndpointUrl;
            _candidateCreativeEndpointUrl = candidateCreativeEndpointUrl;
            _httpHelper = httpHelper;
            _logger = logger;
            _showAdServingRequestPayload = showAdServingRequestPayload;
        }

        /// <summary>
        /// Any exception from building, sending or parsing is logged and turned into an empty
        /// result, so this method never throws to its caller and reports failure only as no ads.
        /// </summary>
        public IEnumerable<Ad> SendAdRequest(PlaybackContext context, IDictionary<string, string> headers)
        {
            try
            {
                var payload = GeneratePayload(context);

                if (_showAdServingRequestPayload)
                {
                    // The payload includes the API key, so it is masked before it is logged.
                    _logger.InfoFormat("Request Payload: \n{0}", MaskApiKey(payload));
                }
                
                _logger.Debug("Sending Vast call to reach " + _adRequestEndpointUrl);
                var jsonContent = _httpHelper.Post(_adRequestEndpointUrl, "application/json", payload, headers);
                _logger.Debug("Sent Vast call to reach " + _adRequestEndpointUrl);


                // A null reply from the HTTP helper means no ads rather than an error.
                if (jsonContent != null)
                {
                    if (_showAdServingRequestPayload)
                    {
                        _logger.InfoFormat("Payload Response: \n{0}", jsonContent);
                    }
                    
                    var adResponse = DeserializeAdResponse(jsonContent);
                    return GenerateOutput(adResponse, context);
                }

                _logger.Info("No Json Response");
                return Enumerable.Empty<Ad>();
            }
            catch (Exception e)
            {
                _logger.Error("SendAdRequest error", e);
                return Enumerable.Empty<Ad>();
            }
        }

        private static AdResponse DeserializeAdResponse(string jsonResponse)
        {
            var jsonParsed = JObject.Parse(jsonResponse);
            // If the reply has no ad_response property, the token is null and the next call
            // throws; SendAdRequest catches that and returns an empty list.
            var adResponseToken = jsonParsed["ad_response"];

            var adResponse = adResponseToken.ToObject<AdResponse>();

            return adResponse;
        }

        /// <summary>
        /// Always yields exactly one Ad. It holds a single non-VPAID media file made from the
        /// response's asset, the proof-of-play URL as its only impression URL, no tracking events
        /// and no forward-and-store data.
        /// </summary>
        private static IEnumerable<Ad> GenerateOutput(AdResponse adResponse, PlaybackContext context)
        {
            var ads = new List<Ad>();

            var ad = new Ad
            {
                Id = adResponse.ID,
                MediaFiles = new List<MediaFile>
                {
                    new MediaFile
                    {
                        FileUrn = ProgrammaticHelper.GetFileUrnFromUrl(adResponse.AssetUrl, false),
                        IsVpaid = false,
                        Width = adResponse.Width,
                        Height = adResponse.Height,
                        DurationMs = adResponse.DurationMs,
                        Url = adResponse.AssetUrl,
                        ApiFramework = string.Empty,
                        MimeType = adResponse.MimeType
                    }
                },
                ImpressionUrls = new List<string> { adResponse.ImpressionUrl },
                TrackingEvents = new List<TrackingEvent>(),
                ForwardAndStore = null,
                AdProviderName = Name
            };

            ad.SelectedMediaFile = ProgrammaticHelper.PickBestFit(ad.MediaFiles, context.Zone.Width, context.Zone.Height);

            ads.Add(ad);

            return ads;
        }

        private string GeneratePayload(PlaybackContext context)
        {
            // The zone ID serves as both the device ID and the display area ID, and audio is
            // always disallowed.
            var adRequest = new AdRequest
            {
                ApiKey = _apiKey,
                DeviceID = context.Zone.ZoneID.ToString(),
                Latitude = context.Zone.Latitude,
                Longitude = context.Zone.Longitude,
                DisplayTime = DateTimeUtil.ToTimeT(context.DisplayDateTime),
                DisplayArea = new DisplayArea
                {
                    ID = context.Zone.ZoneID.ToString(),
                    AllowAudio = false,
                    Width = context.Zone.Width,
                    Height = context.Zone.Height,
                    MaxDuration = context.SpotMaxDuration,
                    SupportedMedia = new List<string>
                    {
                        "video/mp4",
                        "video/mpeg",
                        "video/avi",
                        "video/msvideo",
                        "video/x-msvideo",
                        "video/x-flv",
                        "image/png",
                        "image/jpeg",
                        "image/jpg",
                        "image/gif",
                        "text/html",
                        "application/x-html-package"
                    }
                }
            };

            // The AdRequest is serialized inside a Root wrapper using the null-omitting settings.
            var rootRequest = new Root<AdRequest>(adRequest);
            return JsonConvert.SerializeObject(rootRequest, SerializerSettings);
        }

        public CreativesAndTimestamp SendCandidateCreativeRequest(ZoneContext context,
            IDictionary<string, string> headers, long lastSentRequest)
        {
            // Reach API returns creatives that 'became active since' the timestamp (not equal) so we subtract 1 
            var modifiedLastSentRequest = lastSentRequest - 1;
            
            // Three placeholders are filled. With lastSentRequest 5000, [active_since_timestamp]
            // becomes 4999, [unit_id] becomes the lowercased zone ID and [api_key] becomes the raw
            // key.
            var url = _candidateCreativeEndpointUrl.Replace("[unit_id]", context.ZoneID.ToString().ToLower())
                .Replace("[api_key]", _apiKey).Replace("[active_since_timestamp]", modifiedLastSentRequest.ToString());
            
            // The URL contains the key in clear text, so only masked copies are logged.
            _logger.Debug("Sending candidate creative request for reach " + MaskApiKey(url));
            var jsonContent = _httpHelper.Get(url, "application/json", headers);
            _logger.Debug("Sent candidate creative request for reach " + MaskApiKey(url));

            return DeserializeCandidateCreativeRequest(jsonContent);
        }

        private string MaskApiKey(string text)
        {
            // An empty key returns the text unchanged because string.Replace throws on an empty
            // search string; a null text is passed straight back.
            if (string.IsNullOrEmpty(_apiKey) || text == null)
            {
                return text;
            }

            // Every occurrence is replaced. For example, with key abc123 the text ?api_key=abc123
            // becomes ?api_key=***.
            return text.Replace(_apiKey, "***");
        }

        private static CreativesAndTimestamp DeserializeCandidateCreativeRequest(string jsonResponse)
        {
            // The reply must be a JSON object with a numeric request_processed_on and a creatives
            // array. Each creative contributes only its copy_url, so these candidates carry no
            // forward-and-store data.
            var jsonParsed = JObject.Parse(jsonResponse);

            var requestProcessedOnToken = jsonParsed["request_processed_on"].Value<long>();
            var creativesToken = jsonParsed["creatives"];
            var output = new List<CandidateCreative>();

            foreach (var creativeObject in creativesToken)
            {
                var candidateCreative = new CandidateCreative
                {
                    MediaUrl = creativeObject["copy_url"].Value<string>()
                };
                output.Add(candidateCreative);
            }

            // The server's request_processed_on value is returned as the timestamp alongside the
            // creatives.
            return new CreativesAndTimestamp(output, requestProcessedOnToken);
        }
    }
}
