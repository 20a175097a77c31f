namespace Elnero.Playback.Client.Shared.Programmatic.Vast.Helpers
{
    /// <summary>
    ///     One MediaFile element of an inline ad's linear creative.
    /// </summary>
    public class MediaFile
    {
        public string Url { get; set; }
        public string MimeType { get; set; }
        public string ApiFramework { get; set; }
        public string Codec { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
        public int? BitRate { get; set; }
        public int? MaxBitRate { get; set; }
        public int? MinBitRate { get; set; }
        public int DurationMs { get; set; }
        public bool? MaintaintAspectRatio { get; set; }
        public bool? Scalable { get; set; }
    }
}
