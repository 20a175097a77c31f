/*
 * Drives ad providers built by one shared AdProviderFactory against a Loopback server. The three
 * provider kinds are a plain VAST URL, a provider configured by name with a creative pre-caching
 * URL, and one that posts a JSON request and reads a JSON response. Each test registers its
 * answers before making a request. It then checks the parsed ad, and where needed it checks the
 * request bodies the server recorded.
 */
using System;
using System.Linq;
using Elnero.Playback.Client.Shared.Communication.Http;
using Elnero.Playback.Client.Shared.Logging;
using Elnero.Playback.Client.Shared.Programmatic.AdProviders;
using Elnero.Playback.Client.Shared.Programmatic.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.Programmatic
{
    public class AdProviderTests
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(AdProviderTests));
        /// <summary>
        /// A single factory, with an HTTP helper factory built as false with no second argument, is
        /// reused by every test.
        /// </summary>
        private static readonly AdProviderFactory Factory = new AdProviderFactory(new HttpHelperFactory(false, null), null);

        /// <summary>
        /// Each call makes a new zone id on a 1920x1080 zone. The display time is fixed and the
        /// spot cap is 15000 ms.
        /// </summary>
        private static PlaybackContext Context()
        {
            return new PlaybackContext
            {
                Zone = new ZoneContext { ZoneID = Guid.NewGuid(), Width = 1920, Height = 1080 },
                DisplayDateTime = new DateTime(2024, 1, 15, 12, 0, 0, DateTimeKind.Local),
                SpotMaxDuration = 15000
            };
        }

        [Fact]
        public void GenericVastProviderTurnsWrappedVastIntoAd()
        {
            using (var server = new Loopback())
            {
                // The /vast answer wraps /inline, so the provider must follow the wrapper to reach
                // the media.
                server.Answer("/inline", VastTests.InLine).Answer("/vast", VastTests.Wrapper(server.Url + "/inline"));
                // Loopback matches on the path alone, so the query with its placeholder does not
                // change which body comes back.
                var ad = Assert.Single(Factory.Create(server.Url + "/vast?unit=[unit_id]", Logger).SendAdRequest(Context(), null));
                Assert.Equal("http://127.0.0.1/a.mp4", ad.SelectedMediaFile.Url);
                Assert.EndsWith(".mp4", ad.SelectedMediaFile.FileUrn);
                // One impression from the wrapper plus one from the inline ad.
                Assert.Equal(2, ad.ImpressionUrls.Count);
                // The wrapper's start event comes first, then the inline ad's loaded and midpoint
                // events; loaded is read as Unknown.
                Assert.Equal("Start,Unknown,Midpoint", string.Join(",", ad.TrackingEvents.Select(t => t.Type)));
            }
        }

        [Fact]
        public void HivestackProviderReadsForwardAndStoreFromVastExtensionAndCandidates()
        {
            using (var server = new Loopback())
            {
                // The creatives answer is a JSON array with one creative whose properties carry
                // the folder checked below.
                server.Answer("/vast", VastTests.InLine).Answer("/creatives", "[{\"url\":\"http://127.0.0.1/c.mp4\",\"creative_properties\":{\"FtpFolder\":\"f\"}}]");
                var provider = Factory.Create(new AdServerConfiguration { Name = "Hivestack", AdRequestUrl = server.Url + "/vast", CreativePreCachingUrl = server.Url + "/creatives" }, Logger);
                var ad = Assert.Single(provider.SendAdRequest(Context(), null));
                Assert.Equal("Hivestack", ad.AdProviderName);
                // Both forward-and-store values come from the extension element inside the inline
                // VAST body.
                Assert.Equal("ftp://127.0.0.1", ad.ForwardAndStore.FtpServerUrl);
                Assert.Equal("fs", ad.ForwardAndStore.LocalFolder);
                // The candidate request returns the creatives from the pre-caching URL; Single
                // asserts there is exactly one.
                var candidate = Assert.Single(provider.SendCandidateCreativeRequest(Context().Zone, null, 0).Creatives);
                Assert.Equal("f", candidate.ForwardAndStore.FtpFolder);
            }
        }

        [Fact]
        public void ReachProviderPostsAdRequestAndReadsAdResponse()
        {
            using (var server = new Loopback())
            {
                // The JSON reply carries an id, a size, an asset URL with a query, a length and a
                // proof-of-play URL; the proof-of-play URL becomes the only impression.
                server.Answer("/ad", "{\"ad_response\":{\"id\":\"r1\",\"width\":1920,\"height\":1080,\"asset_url\":\"http://127.0.0.1/r.mp4?x=1\",\"length_in_milliseconds\":15000,\"proof_of_play_url\":\"http://127.0.0.1/pop\",\"mime_type\":\"video/mp4\"}}");
                var context = Context();
                var provider = Factory.Create(new AdServerConfiguration { Name = "Reach", ApiKey = "key", AdRequestUrl = server.Url + "/ad" }, Logger);
                var ad = Assert.Single(provider.SendAdRequest(context, null));
                Assert.Equal("r1", ad.Id);
                Assert.Equal(new[] { "http://127.0.0.1/pop" }, ad.ImpressionUrls);
                Assert.EndsWith(".mp4", ad.SelectedMediaFile.FileUrn);
                // Single asserts the provider sent one request; its body is parsed as JSON and
                // read under ad_request.
                var request = JObject.Parse(Assert.Single(server.Received))["ad_request"];
                Assert.Equal("key", (string)request["api_key"]);
                // The display time is sent as Unix seconds of the context's local time.
                Assert.Equal(new DateTimeOffset(context.DisplayDateTime).ToUnixTimeSeconds(), (long)request["display_time"]);
            }
        }
    }
}
