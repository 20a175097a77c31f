/*
 * Captures one playback of a Spot once a design has been chosen. The constructor copies the spot's
 * timing, booking, interrupt, priority and message data with the programmatic ad attached at that
 * moment, so later reassignments on the spot do not reach the execution. GetReinitializedCopy
 * builds a fresh instance for replay, restoring the pre-truncation duration. DisplayDateTime is
 * the only state guarded by a lock.
 */
using System;
using System.Collections.Generic;
using Elnero.Playback.Client.Shared.Programmatic.Models;
using TorroRen.Library;
using TorroRen.Playlist.Interfaces;
using Player.Core.Services.EmergencyMessage.Models;
using Player.Core.Services.TakeOverMessage.Models;

namespace TorroRen.Playlist.Models
{
    class Execution : IExecution
    {
        /// <summary>
        /// Starts empty on every instance; copies made by GetReinitializedCopy do not carry it
        /// over.
        /// </summary>
        public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        /// <summary>
        /// Reads spot.Design, so the spot's current design must be set first. AdjustedDurationInMs
        /// is read once here and stays fixed even if the spot's ads or design change later;
        /// DisplayDateTime keeps its default until set.
        /// </summary>
        internal Execution(Spot spot, Ad programmaticAd)
        {
            Loop = spot.Loop;
            AdjustedDurationInMs = spot.AdjustedDurationInMs;
            BookingID = spot.BookingID;
            CustomParams = spot.CustomParams;
            Design = spot.Design;
            DurationS = spot.DurationS;
            RunInSync = spot.RunInSync;
            SkipSavingPlaylog = spot.SkipSavingPlaylog;
            InterruptSourceID = spot.InterruptSourceID;
            InterruptSource = spot.InterruptSource;
            ExecutionPriority = spot.ExecutionPriority;
            // As ad can expire and be reset during an import,
            // keep a reference to that playing ad
            ProgrammaticAd = programmaticAd;
            AppendTakeOverID = spot.TakeOverID;
            OriginalDurationIfTruncated = spot.OriginalDurationSIfTruncated;
            EmergencyMessage = spot.EmergencyMessage;
            TakeOverMessage = spot.TakeOverMessage;
        }

        /// <summary>
        /// Restores DurationS to the pre-truncation value when there is one and carries
        /// DisplayDateTime over. OriginalDurationIfTruncated stays null on the copy, so
        /// WasTruncatedToLessThan80Percent is false, and AdjustedDurationInMs is copied, not
        /// recomputed. Example: DurationS 20 with original 30 gives a copy with DurationS 30.
        /// </summary>
        private Execution(Execution sourceExecution)
        {
            Loop = sourceExecution.Loop;
            AdjustedDurationInMs = sourceExecution.AdjustedDurationInMs;
            BookingID = sourceExecution.BookingID;
            CustomParams = sourceExecution.CustomParams;
            Design = sourceExecution.Design;
            DurationS = sourceExecution.OriginalDurationIfTruncated ?? sourceExecution.DurationS;
            RunInSync = sourceExecution.RunInSync;
            SkipSavingPlaylog = sourceExecution.SkipSavingPlaylog;
            InterruptSourceID = sourceExecution.InterruptSourceID;
            InterruptSource = sourceExecution.InterruptSource;
            // As ad can expire and be reset during an import,
            // keep a reference to that playing ad
            ProgrammaticAd = sourceExecution.ProgrammaticAd;
            AppendTakeOverID = sourceExecution.AppendTakeOverID;
            ExecutionPriority = sourceExecution.ExecutionPriority;
            DisplayDateTime = sourceExecution.DisplayDateTime;
            EmergencyMessage = sourceExecution.EmergencyMessage;
            TakeOverMessage = sourceExecution.TakeOverMessage;
        }

        public IExecution GetReinitializedCopy()
        {
            return new Execution(this);
        }

        /// <summary>
        /// Guards _displayDateTime, which different threads may read and write.
        /// </summary>
        private readonly object _displayDateTimeMutex = new object();

        public ILoop Loop { get; }

        public int? OriginalDurationIfTruncated { get; }

        /// <summary>
        /// Example: DurationS 20 with an original of 30 gives 0.67, so true; 24 of 30 is exactly
        /// 0.8, so false. A missing, zero or negative original skips the division and gives false.
        /// </summary>
        public bool WasTruncatedToLessThan80Percent
        {
            get
            {
                if (OriginalDurationIfTruncated.HasValue && OriginalDurationIfTruncated > 0)
                {
                    return DurationS / (double)OriginalDurationIfTruncated.Value < 0.8;
                }
                
                return false;
            }
        }

        /// <summary> The Duration taking into account the Design specifications </summary>
        public int AdjustedDurationInMs { get; private set; }

        /// <summary> The ID of the Booking; <c>null</c> if none </summary>
        public Guid? BookingID { get; private set; }
        
        public string CustomParams { get; set; }

        /// <summary> The Design of the Execution </summary>
        public IDesign Design { get; private set; }

        /// <summary> The requested Duration </summary>
        public int DurationS { get; private set; }

        public bool RunInSync { get; set; }

        public bool SkipSavingPlaylog { get; set; }

        /// <summary> Tells whether the Execution requires Programmatic Content that was not supplied yet </summary>
        public bool MustFetchProgrammaticContent
        {
            // Becomes false as soon as ProgrammaticAd is set, and is false whenever the loop or
            // design is missing.
            get
            {
                return Loop != null && Loop.EnableAdServing && Design != null && Design.IsProgrammaticDesign &&
                       ProgrammaticAd == null;
            }
        }

        /// <summary> The Programmatic Content if the Execution is of type programmatic and the ad hasn't expired yet; <c>null</c> otherwise </summary>
        public Ad ProgrammaticAd { get; set; }

        public Guid? InterruptSourceID { get; set; }

        public InterruptSource? InterruptSource { get; set; }

        public Guid? AppendTakeOverID { get; set; }

        public ExecutionPriority ExecutionPriority { get; set; }

        public EmergencyMessage EmergencyMessage { get; set; }

        public TakeOverMessage TakeOverMessage { get; set; }

        private DateTime _displayDateTime;

        /// <summary>
        /// The lock keeps each read and write of the 64-bit DateTime whole while another thread
        /// sets it.
        /// </summary>
        public DateTime DisplayDateTime
        {
            get
            {
                lock (_displayDateTimeMutex)
                {
                    return _displayDateTime;
                }
            }
            set
            {
                lock (_displayDateTimeMutex)
                {
                    _displayDateTime = value;
                }
            }
        }

        /// <summary>
        /// Only HTML designs need validation; with no design the comparison is false.
        /// </summary>
        public bool RequiresValidationBeforePlay()
        {
            return Design?.MediaType == MediaType.Html;
        }

        /// <summary>
        /// Changes only this execution; the spot it came from keeps its own design and bundle.
        /// </summary>
        public void ChangeDesign(IDesign design)
        {
            Design = design;
        }
    }
}
