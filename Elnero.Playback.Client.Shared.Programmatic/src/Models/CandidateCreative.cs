namespace Elnero.Playback.Client.Shared.Programmatic.Models
{
    /// <summary>
    /// Represents a candidate creative
    /// </summary>
    public class CandidateCreative
    {
        /// <summary>
        /// Gets or sets the media URL.
        /// </summary>
        /// <value>
        /// The media URL.
        /// </value>
        public string MediaUrl { get; set; }

        /// <summary>
        /// Gets or sets specific Forward and store attributes.
        /// </summary>
        /// <value>
        /// The Forward and store attributes.
        /// </value>
        public ForwardAndStoreAttributes ForwardAndStore { get; set; }
    }
}
