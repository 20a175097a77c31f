/*
 * Shape of the ad_response object in a Reach ad reply, read by Newtonsoft.Json through the
 * JsonProperty names. The provider builds its single Ad from the ID, size, asset URL, duration,
 * proof-of-play URL and MIME type.
 */
using System;
using Newtonsoft.Json;

namespace Elnero.Playback.Client.Shared.Programmatic.AdProviders.Reach.Models
{
    public class AdResponse
    {
        [JsonProperty("id")]
        public string ID { get; set; }

        [JsonProperty("width")]
        public int Width { get; set; }

        [JsonProperty("height")]
        public int Height { get; set; }

        [JsonProperty("volume")]
        public int Volume { get; set; }

        [JsonProperty("asset_url")]
        public string AssetUrl { get; set; }

        [JsonProperty("display_time")]
        public int DisplayTime { get; set; }

        [JsonProperty("length_in_milliseconds")]
        public int DurationMs { get; set; }

        /// <summary>
        /// display_area_id must parse as a Guid, or deserialization fails.
        /// </summary>
        [JsonProperty("display_area_id")]
        public Guid ZoneID { get; set; }

        [JsonProperty("proof_of_play_url")]
        public string ImpressionUrl { get; set; }

        [JsonProperty("mime_type")]
        public string MimeType { get; set; }
    }
}
