/*
 * Extension helpers for checking blank strings and removing trailing slashes from a URL.
 */
using System;

namespace Elnero.Playback.Client.Shared.Extensions {
    public static class StringExtensions {
        public static bool IsNullOrWhiteSpace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        public static string TrimTrailingSlash(this string url)
        {
            // Whitespace is trimmed only when the trimmed text ends in a slash: "a// " gives "a",
            // but "a " returns unchanged.
            if (url.Trim().EndsWith("/")) {
                return url.Trim().TrimEnd('/');
            }

            return url;
        }
    }
}
