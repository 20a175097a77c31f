/*
 * Holds one ad: its media files, impression and tracking URLs, store settings and the provider
 * name. SelectedMediaFile carries the chosen file and is skipped by Json.NET in both directions.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Elnero.Playback.Client.Shared.Programmatic.Models
{
    public class Ad
    {
        public string Id { get; set; }
        public List<MediaFile> MediaFiles { get; set; }
        public List<string> ImpressionUrls { get; set; }
        public List<TrackingEvent> TrackingEvents { get; set; }
        public ForwardAndStoreAttributes ForwardAndStore { get; set; }
        public string AdProviderName { get; set; }
        [JsonIgnore]
        public MediaFile SelectedMediaFile { get; set; }
    }
}
