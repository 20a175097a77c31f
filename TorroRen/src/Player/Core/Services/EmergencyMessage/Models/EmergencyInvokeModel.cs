/*
 * Holds plain settable properties for an emergency message: identifiers for the message, zone and
 * bundle, a duration in seconds, an execution priority and the message object itself.
 */
using System;
using TorroRen.Playlist.Models;

namespace Player.Core.Services.EmergencyMessage.Models
{
    public class EmergencyInvokeModel
    {
        public Guid EmergencyMessageID { get; set; }
        public Guid ZoneID { get; set; }
        public int DurationInSeconds { get; set; }
        public Guid BundleID { get; set; }
        public ExecutionPriority ExecutionPriority { get; set; }
        public EmergencyMessage EmergencyMessage { get; set; }
    }
}
