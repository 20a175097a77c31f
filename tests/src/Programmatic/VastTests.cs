/*
 * Tests VastMediaHunter against VAST documents served by Loopback, and tests the PickBestFit
 * extension on media files. InLine is a complete inline ad, and Wrapper builds a wrapper that
 * points at another URL. Chaining the two, pointing a wrapper at itself, or serving malformed
 * bodies sets up the follow, redirect-limit and refusal cases. AdProviderTests reuses both
 * documents.
 */
using System.Linq;
using Elnero.Playback.Client.Shared.Communication.Http;
using Elnero.Playback.Client.Shared.Programmatic.Helpers;
using Elnero.Playback.Client.Shared.Programmatic.Models;
using Elnero.Playback.Client.Shared.Programmatic.Vast.Helpers;
using Xunit;
using MediaFile = Elnero.Playback.Client.Shared.Programmatic.Models.MediaFile;

namespace Tests.Programmatic
{
    public class VastTests
    {
        /// <summary>
        /// A 15.5 s linear creative with two tracking events, one mp4 media file and an extension
        /// holding the forward-and-store paths. Its impression sits in CDATA with surrounding
        /// spaces, and the tests expect it back without them.
        /// </summary>
        internal const string InLine = @"<VAST version=""4.1"" xmlns=""http://www.iab.com/VAST""><Ad id=""in""><InLine>
            <Impression><![CDATA[ http://127.0.0.1/imp-inline ]]></Impression>
            <Creatives><Creative><Linear><Duration>00:00:15.500</Duration>
              <TrackingEvents><Tracking event=""loaded"">http://127.0.0.1/loaded</Tracking><Tracking event=""midpoint"">http://127.0.0.1/mid</Tracking></TrackingEvents>
              <MediaFiles><MediaFile delivery=""progressive"" type=""video/mp4"" width=""1920"" height=""1080"">http://127.0.0.1/a.mp4</MediaFile></MediaFiles>
            </Linear></Creative></Creatives>
            <Extensions><Extension type=""hivestack-attributes""><FtpPath>ftp://127.0.0.1</FtpPath><PlayerLocalFolder>fs</PlayerLocalFolder></Extension></Extensions>
            </InLine></Ad></VAST>";

        /// <summary>
        /// A wrapper with one impression and one start tracking event but no media, so all media
        /// must come from the ad it points at.
        /// </summary>
        internal static string Wrapper(string next)
        {
            return @"<VAST version=""2.0""><Ad id=""wr""><Wrapper><VASTAdTagURI>" + next + @"</VASTAdTagURI>
                <Impression>http://127.0.0.1/imp-wrapper</Impression>
                <Creatives><Creative><Linear><TrackingEvents><Tracking event=""start"">http://127.0.0.1/start</Tracking></TrackingEvents></Linear></Creative></Creatives>
                </Wrapper></Ad></VAST>";
        }

        private static VastMediaHunter Hunter()
        {
            // A hunter built on a fresh HTTP helper, with no second argument.
            return new VastMediaHunter(new HttpHelperFactory(false, null).GetHttpHelper(), null);
        }

        [Fact]
        public void WrapperIsFollowedToInlineAdWithMergedImpressionsAndTracking()
        {
            using (var server = new Loopback())
            {
                server.Answer("/inline", InLine).Answer("/wrapper", Wrapper(server.Url + "/inline"));
                // Following the wrapper yields one ad that carries the inline ad's id.
                var ad = Assert.Single(Hunter().GetVastInfo(server.Url + "/wrapper", null));
                Assert.Equal("in", ad.Id);
                // The wrapper's impression comes before the inline ad's.
                Assert.Equal(new[] { "http://127.0.0.1/imp-wrapper", "http://127.0.0.1/imp-inline" }, ad.ImpressionUrls);
                Assert.Equal(new[] { "http://127.0.0.1/start", "http://127.0.0.1/loaded", "http://127.0.0.1/mid" }, ad.TrackingEvents.Select(t => t.Value));
                // Duration text of 15 s and 500 ms is read as 15500 ms.
                Assert.Equal(15500, Assert.Single(ad.MediaFiles).DurationMs);
            }
        }

        /// <summary>
        /// Three bodies that must be refused: a page that is not VAST, a media file whose text is
        /// not a URL, and a wrapper whose tag URI is relative.
        /// </summary>
        [Theory]
        [InlineData("<html><body>no ad</body></html>")]
        [InlineData("<VAST version=\"3.0\"><Ad id=\"x\"><InLine><Creatives><Creative><Linear><MediaFiles><MediaFile type=\"video/mp4\">not a url</MediaFile></MediaFiles></Linear></Creative></Creatives></InLine></Ad></VAST>")]
        [InlineData("<VAST version=\"3.0\"><Ad id=\"x\"><Wrapper><VASTAdTagURI>relative/path</VASTAdTagURI></Wrapper></Ad></VAST>")]
        public void MalformedVastIsRefused(string body)
        {
            using (var server = new Loopback())
            {
                server.Answer("/vast", body);
                Assert.Throws<MalformedVastException>(() => Hunter().GetVastInfo(server.Url + "/vast", null));
            }
        }

        [Fact]
        public void WrapperLoopStopsAtRedirectLimit()
        {
            using (var server = new Loopback())
            {
                // The wrapper points at its own path, so following it never reaches an inline ad.
                server.Answer("/loop", Wrapper(server.Url + "/loop"));
                Assert.Empty(Hunter().GetVastInfo(server.Url + "/loop", null));
                // No ad comes back. The server sees the first request plus MaxRedirectCount
                // followed redirects.
                Assert.Equal(VastMediaHunter.MaxRedirectCount + 1, server.Received.Count);
            }
        }

        [Fact]
        public void PickBestFitPrefersPlayableTypeThenAspectThenSmallestLargerSize()
        {
            var webm = new MediaFile { Url = "webm", MimeType = "video/webm", Width = 1920, Height = 1080 };
            var flv = new MediaFile { Url = "flv", MimeType = "video/x-flv", Width = 1920, Height = 1080 };
            var square = new MediaFile { Url = "square", MimeType = "video/mp4", Width = 1080, Height = 1080 };
            var small = new MediaFile { Url = "small", MimeType = "video/mp4", Width = 640, Height = 360 };
            var big = new MediaFile { Url = "big", MimeType = "video/mp4", Width = 3840, Height = 2160 };
            var fit = new MediaFile { Url = "fit", MimeType = "video/mp4", Width = 1920, Height = 1080 };

            // Three cases trace the ranking. Flv beats webm of the same size, so type comes first.
            // A small mp4 of the target's aspect beats a square one. Among same-aspect mp4 files,
            // the exact size wins over both smaller and larger ones.
            Assert.Same(flv, new[] { webm, flv }.PickBestFit(1920, 1080));
            Assert.Same(small, new[] { flv, square, small }.PickBestFit(1920, 1080));
            Assert.Same(fit, new[] { small, big, fit }.PickBestFit(1920, 1080));
        }
    }
}
