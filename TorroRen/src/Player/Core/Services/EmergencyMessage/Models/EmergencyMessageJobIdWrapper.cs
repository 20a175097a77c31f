using System;
using Player.Core.Services.TakeOverMessage.Models;

namespace Player.Core.Services.EmergencyMessage.Models
{
    /// <summary>
    /// Reads and builds the scheduler job ID of an emergency message job:
    /// message;zone;time;play type;bundle;spot length.
    /// </summary>
    public class EmergencyMessageJobIdWrapper
    {
        private const char Separator = ';';
        private readonly string[] _stringParts;

        public static string ToJobId(Guid emergencyMessageId
            , Guid zoneId
            , PlayType type
            , DateTime timeToRun
            , Guid bundleId
            , int spotLength)
        {
            return string.Format("{0}{6}{1}{6}{2}{6}{3}{6}{4}{6}{5}", emergencyMessageId, zoneId, timeToRun, type,
                bundleId, spotLength, Separator);
        }

        public EmergencyMessageJobIdWrapper(string jobId)
        {
            JobId = jobId;
            _stringParts = jobId.Split(Separator);
        }

        public Guid EmergencyMessageId => new Guid(_stringParts[0]);
        public Guid ZoneId => new Guid(_stringParts[1]);
        public DateTime TimeToRun => DateTime.Parse(_stringParts[2]);
        public PlayType PlayType => (PlayType)Enum.Parse(typeof(PlayType), _stringParts[3]);
        public Guid BundleId => new Guid(_stringParts[4]);
        public int SpotLength => int.Parse(_stringParts[5]);
        public string JobId { get; }

        public bool IsOverride => PlayType == PlayType.Override;

        /// <summary>
        /// True when this is the override job of the same message and zone as the other job, i.e.
        /// the message it belongs to has not started yet.
        /// </summary>
        public bool IsLinkedJob(EmergencyMessageJobIdWrapper other)
        {
            return IsOverride && EmergencyMessageId == other.EmergencyMessageId && ZoneId == other.ZoneId;
        }
    }
}
