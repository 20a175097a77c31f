/*
 * Carries the parameters for invoking a take-over in a zone: interrupt state, bundle, duration in
 * seconds, execution priority and an optional trigger code. The constructor sets every property
 * except TakeOverMessage.
 */
using System;
using TorroRen.Management;
using TorroRen.Playlist.Models;

namespace Player.Core.Services.TakeOverMessage.Models
{
    public class TakeOverInvokeModel
    {
        public InterruptState State { get; set; }
        public Guid TakeOverID { get; set; }
        public Guid ZoneID { get; set; }
        public int DurationInSeconds { get; set; }
        public Guid BundleID { get; set; }
        public ExecutionPriority ExecutionPriority { get; set; }
        public string TriggerCode { get; set; }
        /// <summary>
        /// The constructor leaves this null, so it holds a value only after separate assignment.
        /// </summary>
        public TakeOverMessage TakeOverMessage { get; set; }

        public TakeOverInvokeModel(InterruptState state, Guid zoneID, Guid bundleId, int durationInSeconds,
            Guid takeOverID, ExecutionPriority executionPriority, string triggerCode = null)
        {
            State = state;
            ZoneID = zoneID;
            BundleID = bundleId;
            DurationInSeconds = durationInSeconds;
            TakeOverID = takeOverID;
            ExecutionPriority = executionPriority;
            TriggerCode = triggerCode;
        }
    }
}
