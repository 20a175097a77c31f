using Elnero.Playback.Client.Shared.Programmatic.Vast.Models;
using System.Collections.Generic;
using System.Linq;

namespace Elnero.Playback.Client.Shared.Programmatic.Vast.Helpers
{
    /// <summary>
    ///     What the player needs from one VAST ad: an inline ad's media files, or a wrapper's redirect URL,
    ///     with the impression URLs, tracking events and extensions gathered on the way.
    /// </summary>
    public class VastInfo
    {
        /// <summary>
        ///     A wrapper ad that points to the next VAST document.
        /// </summary>
        public VastInfo(string id, string redirectUrl, IList<string> impressionUrls,
            IList<TrackingEvents_typeTracking> trackingEvents, IList<Extensions_typeExtension> extensions, string xml)
            : this(id, new List<MediaFile>(), impressionUrls, trackingEvents, extensions, xml)
        {
            RedirectUrl = redirectUrl;
        }

        /// <summary>
        ///     An inline ad with its media files.
        /// </summary>
        public VastInfo(string id, IList<MediaFile> mediaFiles, IList<string> impressionUrls,
            IList<TrackingEvents_typeTracking> trackingEvents, IList<Extensions_typeExtension> extensions, string xml)
        {
            Id = id;
            MediaFiles = mediaFiles.ToList();
            ImpressionUrls = impressionUrls.ToList();
            TrackingEvents = trackingEvents.ToList();
            Extensions = extensions.ToList();
            Xml = xml;
        }

        public string Id { get; private set; }

        /// <summary>
        ///     The VASTAdTagURI of a wrapper; null for an inline ad.
        /// </summary>
        public string RedirectUrl { get; private set; }

        public bool IsWrapper
        {
            get { return RedirectUrl != null; }
        }

        public List<MediaFile> MediaFiles { get; private set; }

        public List<string> ImpressionUrls { get; private set; }

        public List<TrackingEvents_typeTracking> TrackingEvents { get; private set; }

        public List<Extensions_typeExtension> Extensions { get; private set; }

        /// <summary>
        ///     The ad element as the parser read it.
        /// </summary>
        public string Xml { get; private set; }
    }
}
