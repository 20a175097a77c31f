/*
 * Encodes a scheduled take-over as a semicolon-separated job id and decodes it again. One
 * constructor builds the id from a TakeOverMessage with sorted design IDs; the other splits an
 * existing id. The getters reparse their part on every access. FirstExecutingJobWrapperByZone
 * picks, for each zone, the earliest job due after a given time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace Player.Core.Services.TakeOverMessage.Models
{
    public class TakeOverMessageJobIdWrapper
    {
        /// <summary>
        /// Index of the design list among the six parts: message, zone, time, play type, bundle,
        /// designs.
        /// </summary>
        private const int DESIGN_ID_LIST_SECTION = 5;
        private const char Separator = ';';
        private const char GuidListSeparator = ',';
        private readonly string[] _stringParts;
        private readonly List<Guid> _designIds;

        public static string ToJobId(Guid takeOverMessageId
            , Guid zoneId
            , PlayType type
            , DateTime timeToRun
            , Guid bundleId
            , List<Guid> designIds)
        {
            // Parts are written in the order read back by the properties, e.g. m;z;t;type;b;d1,d2.
            // The time uses the current culture's default format, which TimeToRun parses back with
            // DateTime.Parse.
            return string.Format("{0}{6}{1}{6}{2}{6}{3}{6}{4}{6}{5}", takeOverMessageId, zoneId, timeToRun, type,
                bundleId, DesignIdListToString(designIds), Separator);
        }



        public TakeOverMessageJobIdWrapper(string jobId)
        {
            JobId = jobId;
            _stringParts = jobId.Split(Separator);
            _designIds = ExtractDesignIdsFromString();
        }

        private List<Guid> ExtractDesignIdsFromString()
        {
            // An empty design part, as written for a null or empty list, yields an empty list
            // rather than null.
            var designIdStrings = _stringParts[DESIGN_ID_LIST_SECTION].Split(new[] { GuidListSeparator }, StringSplitOptions.RemoveEmptyEntries);
            return designIdStrings.Select(x => new Guid(x)).ToList();
        }

        public TakeOverMessageJobIdWrapper(TakeOverMessage scheduledMessage, PlayType playingType, DateTime timeToRun)
        {
            // Sorting makes the same set of designs produce the same job id. A null Designs leaves
            // _designIds null, while the id gets an empty design part.
            _designIds = scheduledMessage.Designs?.Select(x => x.DesignID).OrderBy(id => id).ToList();
            JobId = ToJobId(scheduledMessage.TakeOverMessageID, scheduledMessage.ZoneID, playingType, timeToRun, scheduledMessage.BundleID, _designIds);
            _stringParts = JobId.Split(';');
        }

        private static string DesignIdListToString(List<Guid> designIds)
        {
            if (designIds == null || !designIds.Any())
                return "";

            var sb = new StringBuilder();
            var count = designIds.Count;
            for (var i = 0; i < count; i++)
            {
                if (i > 0)
                {
                    sb.Append(GuidListSeparator);
                }
                sb.Append(designIds[i]);
            }

            return sb.ToString();
        }


        public Guid TakeOverId => new Guid(_stringParts[0]);
        public Guid ZoneId => new Guid(_stringParts[1]);
        public DateTime TimeToRun => DateTime.Parse(_stringParts[2]);
        public PlayType PlayType => (PlayType)Enum.Parse(typeof(PlayType), _stringParts[3]);
        public Guid BundleId => new Guid(_stringParts[4]);
        public List<Guid> DesignIds => _designIds;
        public string JobId { get; }


        /// <summary>
        /// Groups jobs by zone, orders each group by TimeToRun and keeps the first strictly later
        /// than time. Zones with no such job are omitted. E.g. jobs at 10:00 and 10:05 with time
        /// 10:00 select 10:05.
        /// </summary>
        public static Dictionary<Guid, TakeOverMessageJobIdWrapper> FirstExecutingJobWrapperByZone(List<TakeOverMessageJobIdWrapper> jobs, DateTime time)
        {
            return jobs
                    .GroupBy(job => job.ZoneId)
                    .Select(g => g.OrderBy(jobWrapper => jobWrapper.TimeToRun).FirstOrDefault(jobWrapper => jobWrapper.TimeToRun > time))
                    .Where(ob => ob != null)
                    .ToDictionary(ob => ob.ZoneId, ob=>ob);
        }
    }
}
