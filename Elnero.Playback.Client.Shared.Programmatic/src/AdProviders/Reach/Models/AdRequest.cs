/*
 * Body of a Reach ad request, serialized by Newtonsoft.Json under the snake_case names in its
 * JsonProperty attributes; the provider fills it from the zone and playback context.
 */
using Newtonsoft.Json;

namespace Elnero.Playback.Client.Shared.Programmatic.AdProviders.Reach.Models
{
    public class AdRequest
    {
        [JsonProperty("api_key")]
        public string ApiKey { get; set; }

        [JsonProperty("device_id")]
        public string DeviceID { get; set; }
        
        [JsonProperty("display_time")]
        public long DisplayTime { get; set; }

        [JsonProperty("latitude")]
        public float Latitude { get; set; }
        
        [JsonProperty("longitude")]
        public float Longitude { get; set; }

        [JsonProperty("display_area")]
        public DisplayArea DisplayArea { get; set; }
    }
}
