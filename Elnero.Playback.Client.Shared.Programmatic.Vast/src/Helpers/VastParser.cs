/*
 * Converts a deserialized VAST document into a list of VastInfo results, one per ad, validating
 * each ad as it goes. The list overload rejects a null or ad-less document and then hands each ad
 * to the single-ad overload. That overload first serializes the ad back to XML so every result
 * carries normalized text. It then branches on whether the ad holds a wrapper, which yields a
 * redirect URL, or inline content, which yields media files from the first linear creative. Every
 * failed check throws MalformedVastException, and nothing catches it here, so one bad ad aborts
 * the whole list.
 */
using Elnero.Playback.Client.Shared.Extensions;
using Elnero.Playback.Client.Shared.Programmatic.Vast.Models;
using Elnero.Playback.Client.Shared.Programmatic.Vast.Serializers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elnero.Playback.Client.Shared.Programmatic.Vast.Helpers
{
    public static class VastParser
    {
        /// <summary>
        ///     Parses the most important data from the given XML structure.
        /// </summary>
        /// <param name="vast">The XML structure to parse.</param>
        /// <returns>A <see cref="List{VastInfo}"/> containing the results.</returns>
        public static List<VastInfo> Parse(VAST vast)
        {
            if (vast == null)
                throw new ArgumentNullException("vast");
            // An empty Ad array is rejected rather than returned as an empty list, so callers get
            // at least one item or an exception.
            if ((vast.Ad == null) || (vast.Ad.Length == 0))
                throw new MalformedVastException("VAST contains no ads.");

            var items = new List<VastInfo>();
            foreach (var ad in vast.Ad)
                items.Add(Parse(ad));
            return items;
        }

        public static VastInfo Parse(VASTAD ad)
        {
            // The XML is captured before any type check and passed unchanged to whichever VastInfo
            // constructor runs.
            string normalizedXml = VastAdSerializer.Serialize(ad);
            // If Item is neither type, both casts give null and control reaches the final throw.
            var wrapper = ad.Item as VASTADWrapper;
            var inLine = ad.Item as VASTADInLine;
            if (wrapper != null)
            {
                // Wrapper impressions are plain strings; blank entries are dropped silently, and
                // each remaining one must parse as an absolute URI.
                var impressions = wrapper.Impression != null
                    ? wrapper.Impression.Where(i => !i.IsNullOrWhiteSpace()).ToList()
                    : new List<string>();
                foreach (var impression in impressions)
                {
                    if (impression != null && !IsValidUrl(impression))
                        throw new MalformedVastException("VAST contains an invalid impression URL.");
                }

                // The redirect URI is mandatory: a null or relative value fails TryCreate and
                // throws.
                if (!IsValidUrl(wrapper.VASTAdTagURI))
                    throw new MalformedVastException("VAST contains an invalid redirect URL.");

                IList<TrackingEvents_typeTracking> trackingList = new List<TrackingEvents_typeTracking>();
                if (wrapper.Creatives != null && wrapper.Creatives.Length > 0)
                {
                    // Only the first creative is inspected; if its item is not a linear wrapper
                    // creative, tracking stays empty.
                    var linear = wrapper.Creatives.First().Item as VASTADWrapperCreativeLinear;
                    if (linear != null && linear.TrackingEvents != null)
                        trackingList = linear.TrackingEvents;
                }

                // Empty lists stand in for missing tracking or extensions, so this branch never
                // passes null collections to VastInfo.
                IList<Extensions_typeExtension> extensions = new List<Extensions_typeExtension>();
                if (wrapper.Extensions != null && wrapper.Extensions.Length > 0)
                    extensions = wrapper.Extensions;

                return new VastInfo(ad.id, wrapper.VASTAdTagURI, impressions,
                        trackingList, extensions, normalizedXml);
            }

            if (inLine != null)
            {
                // Inline impressions are elements whose Value holds the URL; null elements and
                // blank values are skipped before validation.
                var impressions = inLine.Impression != null
                    ? inLine.Impression.Where(i => i != null && !i.Value.IsNullOrWhiteSpace()).Select(i => i.Value).ToList()
                    : new List<string>();
                foreach (var impression in impressions)
                {
                    if (impression != null && !IsValidUrl(impression))
                        throw new MalformedVastException("VAST contains an invalid impression URL.");
                }

                if (inLine.Creatives == null || inLine.Creatives.Length == 0)
                    throw new MalformedVastException("VAST file has no creatives.");

                // Exact type comparison picks the first creative whose item is linear; creatives
                // with other item types are passed over.
                var creative = inLine.Creatives.FirstOrDefault(x => x != null && x.Item != null && x.Item.GetType() == typeof(VASTADInLineCreativeLinear));
                var linear = creative != null ? creative.Item as VASTADInLineCreativeLinear : null;
                if (linear == null)
                    throw new MalformedVastException("Creative has no \"linear\" element.");
                if (linear.MediaFiles == null || linear.MediaFiles.Length == 0)
                    throw new MalformedVastException("Creative has no media files.");

                // One blank or relative media URL rejects the whole ad, not just that file.
                var hasInvalidMediaUrl = linear.MediaFiles.Any(mf => (mf.Value.IsNullOrWhiteSpace() || !IsValidUrl(mf.Value)));
                if (hasInvalidMediaUrl)
                    throw new MalformedVastException("VAST contains an invalid media file URL.");

                var media = linear.MediaFiles.Select(mf => new MediaFile
                {
                    Url = mf.Value,
                    MimeType = mf.type,
                    Width = ParseIntOrDefault(mf.width),
                    Height = ParseIntOrDefault(mf.height),
                    DurationMs = (int)(linear.Duration - linear.Duration.Date).TotalMilliseconds,
                    MaintaintAspectRatio = mf.maintainAspectRatioSpecified ? (bool?)mf.maintainAspectRatio : null,
                    Scalable = mf.scalableSpecified ? (bool?)mf.scalable : null,
                    ApiFramework = mf.apiFramework,
                    Codec = mf.codec,
                    BitRate = ParseIntOrDefault(mf.bitrate),
                    MaxBitRate = ParseIntOrDefault(mf.maxBitrate),
                    MinBitRate = ParseIntOrDefault(mf.minBitrate)
                }).ToList();

                var trackingList = (linear.TrackingEvents != null) ? linear.TrackingEvents.ToList() : new List<TrackingEvents_typeTracking>();
                var extensions = (inLine.Extensions != null) ? inLine.Extensions.ToList() : new List<Extensions_typeExtension>();

                return new VastInfo(ad.id, media, impressions,
                    trackingList, extensions, normalizedXml);
            }

            throw new MalformedVastException("VAST does not have either a wrapper or an inline element.");
        }

        private static bool IsValidUrl(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri);
        }

        /// <summary>
        /// Null, empty, non-numeric or out-of-range text becomes null rather than 0, e.g. "1280"
        /// gives 1280 and "" gives null.
        /// </summary>
        private static int? ParseIntOrDefault(string s)
        {
            int output;
            if (int.TryParse(s, out output))
                return output;
            return (int?)null;
        }
    }
}
