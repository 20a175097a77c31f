namespace Elnero.Playback.Client.Shared.Programmatic.Models
{
    /// <summary>
    /// Represents an Ad Server configuration
    /// </summary>
    public class AdServerConfiguration
    {
        /// <summary>
        /// Gets or sets the name of the Ad Server.
        /// </summary>
        /// <value>
        /// The name of the Ad Server.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the ad request url.
        /// </summary>
        /// <value>
        /// The ad request url.
        /// </value>
        public string AdRequestUrl { get; set; }

        /// <summary>
        /// Gets or sets the creative pre caching url.
        /// </summary>
        /// <value>
        /// The creative pre caching url.
        /// </value>
        public string CreativePreCachingUrl { get; set; }

        /// <summary>
        /// Gets or sets the API key.
        /// </summary>
        /// <value>
        /// The API key.
        /// </value>
        public string ApiKey { get; set; }

        /// <summary>
        /// Gets or sets the priority.
        /// Smaller value means higher priority.
        /// Ad Servers with the same priority will be polled in parallel.
        /// </summary>
        /// <value>
        /// The priority.
        /// </value>
        public int Priority { get; set; }
    }
}
