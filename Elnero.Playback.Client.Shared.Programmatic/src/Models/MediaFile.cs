/*
 * Describes one media file of an ad. When PickBestFit ranks files, those missing Width or Height
 * sort after sized ones, and a null BitRate counts as zero.
 */
namespace Elnero.Playback.Client.Shared.Programmatic.Models
{
    public class MediaFile
    {
        public string Url { get; set; }
        public string FileUrn { get; set; }
        public bool IsVpaid { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
        public int DurationMs { get; set; }
        public string ApiFramework { get; set; }
        public int? BitRate { get; set; }
        public string Codec { get; set; }
        public bool? MaintainAspectRatio { get; set; }
        public bool? Scalable { get; set; }
        public string MimeType { get; set; }
    }
}
