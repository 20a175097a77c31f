/*
 * Describes the screen area in a Reach ad request: its ID, size, longest allowed spot length,
 * whether audio may play, and the MIME types the player accepts, each under the snake_case JSON
 * name set by its attribute.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Elnero.Playback.Client.Shared.Programmatic.AdProviders.Reach.Models
{
    public class DisplayArea
    {
        [JsonProperty(PropertyName = "id")]
        public string ID { get; set; }

        [JsonProperty(PropertyName = "width")]
        public int Width { get; set; }

        [JsonProperty(PropertyName = "height")]
        public int Height { get; set; }

        [JsonProperty(PropertyName = "max_duration")]
        public int MaxDuration { get; set; }

        [JsonProperty(PropertyName = "allow_audio")]
        public bool AllowAudio { get; set; }

        [JsonProperty(PropertyName = "supported_media")]
        public List<string> SupportedMedia { get; set; }
    }
}
