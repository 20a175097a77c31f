using Newtonsoft.Json;

namespace Elnero.Playback.Client.Shared.Programmatic.AdProviders.Reach.Models
{
    /// <summary>
    /// The JSON object a Reach request is sent in: { "ad_request": { ... } }, as its answer comes in "ad_response".
    /// </summary>
    public class Root<T>
    {
        public Root(T adRequest)
        {
            AdRequest = adRequest;
        }

        [JsonProperty("ad_request")]
        public T AdRequest { get; set; }
    }
}
