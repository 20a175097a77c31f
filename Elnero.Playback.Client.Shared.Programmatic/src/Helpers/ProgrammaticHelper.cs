/*
 * Derives cache file names for ad media URLs and picks the best media file from a list. The file
 * name is a GUID built from the full URL plus an extension taken from the URL path, or ".url" for
 * VPAID. PickBestFit drops null entries and WebM types. It then orders by the ScoreMimeType rank,
 * aspect-ratio distance, size distance, descending bit rate and URL, and returns the first file or
 * null when none remain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elnero.Playback.Client.Shared.Programmatic.Models;
using Elnero.Playback.Shared.Helpers;

namespace Elnero.Playback.Client.Shared.Programmatic.Helpers
{
    public static class ProgrammaticHelper
    {
        public static string GetFileUrnFromUrl(string fileUrl, string apiFramework)
        {
            return GetFileUrnFromUrl(fileUrl, IsVpaid(apiFramework));
        }

        public static string GetFileUrnFromUrl(string fileUrl, bool isVpaid)
        {
            string url = fileUrl.Split('?').FirstOrDefault() ?? fileUrl;
            Guid hash = GuidUtility.Create(GuidUtility.UrlNamespace, fileUrl);
            var extension = isVpaid ? ".url" : Path.GetExtension(url);

            return $"{hash}{extension}";
        }

        public static bool IsVpaid(string apiFramework)
        {
            // Matching ignores letter case, so "VPAID" also counts; null or empty gives false.
            return !string.IsNullOrEmpty(apiFramework) && apiFramework.ToLower() == "vpaid";
        }

        /// <summary>
        /// Score how close the media file mime type is to the best compatible mime type that can be played
        /// </summary>
        /// <param name="mimeType">Mime type</param>
        /// <param name="apiFramework">API Framework</param>
        /// <returns>Score</returns>
        private static int ScoreMimeType(string mimeType, string apiFramework)
        {
            // A null mime type ranks 2, after playable types (0) and flv or swf (1) but ahead of
            // unknown ones (1000).
            if (mimeType == null) { return 2; }

            try
            {
                // Takes the subtype after the first '/'. "video/mp4" gives "mp4", scored 0, while
                // "video" with no slash throws IndexOutOfRangeException, which is caught below as
                // 1000.
                var type = mimeType.ToLower().Split('/')[1];
                if (apiFramework != null && apiFramework.ToLower() == "vpaid" && type == "javascript")
                {
                    return 0;
                }

                if (type == "mp4" || type == "m4v" || type == "wmv" || type == "avi" || type == "divx" ||
                    type == "mpg" || type == "mpeg" || type == "mov")
                {
                    return 0;
                }

                if (type == "flv" || type == "swf")
                {
                    return 1;
                }

                return 1000;
            }
            catch
            {
                return 1000;
            }
        }

        /// <summary>
        /// Pick the best file from the list
        /// </summary>
        /// <param name="mediaFiles">Candidate files</param>
        /// <param name="preferredWidth">Preferred width</param>
        /// <param name="preferredHeight">Preferred height</param>
        /// <returns>The best file</returns>
        public static MediaFile PickBestFit(this IEnumerable<MediaFile> mediaFiles, int? preferredWidth, int? preferredHeight)
        {
            if (mediaFiles == null)
            { throw new ArgumentNullException(nameof(mediaFiles)); }

            // A ratio is computed only when both preferred sides are given. A preferred height of
            // zero throws DivideByZeroException here.
            decimal? preferredRatio = preferredWidth.HasValue && preferredHeight.HasValue
                ? (decimal?)preferredWidth.Value / preferredHeight.Value
                : null;

            // We use LINQ to order by:
            // - Compatible file types, one step
            // - On how closer the ratio to the preferred
            // - On how closer the size to the preferred
            // - On higher bit rate
            return mediaFiles
                .Where(m => m != null)
                .Where(m => m.MimeType == null || m.MimeType.ToLowerInvariant().Contains("webm") == false)
                .OrderBy(m => ScoreMimeType(m.MimeType, m.ApiFramework))
                .ThenBy(m => {
                    // Example: preferred 1920x1080 gives about 1.778, so a 1280x720 file scores 0.
                    // Files missing a dimension, or with zero height, get decimal.MaxValue and
                    // sort last on this key.
                    if (preferredRatio == null || m.Width == null || m.Height == null || m.Height == 0) { return decimal.MaxValue; }
                    return Math.Abs((decimal)preferredRatio - ((decimal)m.Width / (decimal)m.Height));
                })
                .ThenBy(m => {
                    if (preferredWidth == null || preferredHeight == null) { return 0m; }
                    if (m.Width == null || m.Height == null) { return decimal.MaxValue; }
                    var distance = (decimal)(m.Width.Value * m.Width.Value + m.Height.Value * m.Height.Value);
                    var desired = (decimal)(preferredWidth.Value * preferredWidth.Value + preferredHeight.Value * preferredHeight.Value);
                    // Compares squared diagonals. Preferred 1920x1080 gives 4852800, and a
                    // 1280x720 file (2156800) scores 2696000. A 3840x2160 file (19411200) maps
                    // near decimal.MinValue, so any file at least as large sorts before every
                    // smaller one, with the closest ones first.
                    return distance >= desired ? (decimal.MinValue + distance - desired) : (desired - distance);
                })
                .ThenByDescending(m => m.BitRate ?? 0)
                .ThenBy(m => m.Url)
                .FirstOrDefault();
        }
    }
}
