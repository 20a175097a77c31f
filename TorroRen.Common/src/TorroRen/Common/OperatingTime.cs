/*
 * Serializable operating window with integer start and duration members, plus an extension method
 * that formats one window for logs.
 */
using System;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    [DataContract(Namespace = "http://www.splashplayer.example/splashplayer/")]
    public sealed class OperatingTime : BaseDataTransferObject
    {
        [DataMember()]
        public Guid OperatingTimeID { get; set; }
        [DataMember()]
        public Guid FaceID { get; set; }
        [DataMember()]
        public int StartTimeS { get; set; }
        [DataMember()]
        public int DurationS { get; set; }
        /// <summary>
        /// Nullable. When null, string.Format writes an empty third slot.
        /// </summary>
        [DataMember()]
        public int? DaysOfWeek { get; set; }
    }

    public static class OperatingHoursExtensions
    {
        /// <summary>
        /// Converts the OperatingTime DTO instance to a string.
        /// </summary>
        public static string ToLogString(this OperatingTime operatingTimeDto)
        {
            // A null instance throws NullReferenceException. Start 3600, duration 1800 and days 31
            // give "(3600, 1800, 31)".
            return string.Format("({0}, {1}, {2})", operatingTimeDto.StartTimeS, operatingTimeDto.DurationS, operatingTimeDto.DaysOfWeek);
        }
    }
}
