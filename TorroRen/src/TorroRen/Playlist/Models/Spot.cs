/*
 * Represents one slot in a loop: a requested duration, an optional booking and a read-only bundle
 * of candidate designs. GetExecution and PeekExecution pick a design, store it as the spot's
 * current design and wrap the spot in an Execution snapshot. AdjustedDurationInMs turns the
 * requested seconds, the current design and any attached programmatic ad into a play time, and
 * Truncate shortens the spot while remembering the first original length. MustSkip,
 * EstimatedDisplayDateTime and ProgrammaticAds each have their own lock; the current design and
 * bundle have none.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using Elnero.Playback.Client.Shared.Programmatic.Models;
using Elnero.Playback.LoopGenerator.Enumerations;
using TorroRen.Library;
using TorroRen.Playlist.Interfaces;
using Player.Core.Services.EmergencyMessage.Models;
using Player.Core.Services.TakeOverMessage.Models;

namespace TorroRen.Playlist.Models
{
    /// <summary>
    /// Makes the debugger show DebuggerDetails() for each spot.
    /// </summary>
    [DebuggerDisplay("Name = {DebuggerDetails()}")]
    public class Spot : ISpot
    {
        /// <summary>
        /// Milliseconds taken off the playback time in AdjustedDurationInMs; fixed at construction.
        /// </summary>
        private readonly int _spotDurationReduction;
        private DateTime _estimatedDisplayDateTime;
        private readonly object _estimatedDisplayDateTimeMutex = new Object();
        private List<Ad> _programmaticAds;
        private readonly object _programmaticAdsMutex = new Object();
        private bool _mustSkip;
        private readonly object _mustSkipMutex = new Object();
        /// <summary>
        /// Written by the GetExecution, PeekExecution and ChangeDesign paths and read by
        /// Execution's constructor through Design.
        /// </summary>
        private IDesign _design;

        /// <summary> The Loop of the Spot; <c>null</c> if not requested </summary>
        public ILoop Loop { get; set; }

        public bool RunInSync { get; set; }

        public bool SkipSavingPlaylog { get; set; }

        /// <summary> All the Designs in the Spot </summary>
        public IEnumerable<IDesign> Bundle { get; private set; }

        /// <summary> The Design of the current Execution; <c>null</c> if not set </summary>
        public IDesign Design
        {
            get { return _design; }
        }

        /// <summary> The ID of the Booking; <c>null</c> if none </summary>
        public Guid? BookingID { get; protected internal set; }

        /// <summary> The ID of the Take Over; <c>null</c> if none </summary>
        public Guid? TakeOverID { get; set; }

        /// <summary> The Duration of the Spot as requested </summary>
        public int DurationS { get; set; }

        /// <summary> The original Duration of the Spot if it has been truncated; <c>null</c> otherwise </summary>
        public int? OriginalDurationSIfTruncated { get; private set; }

        /// <summary>
        /// Only the first call records the original, so repeated truncation keeps the starting
        /// length. Example: DurationS 30, Truncate(20) stores 30 and sets 20; Truncate(15) keeps 30
        /// and sets 15. Nothing checks that the new length is shorter.
        /// </summary>
        public void Truncate(int newDurationInS)
        {
            if (!OriginalDurationSIfTruncated.HasValue)
            {
                OriginalDurationSIfTruncated = DurationS;
            }

            DurationS = newDurationInS;
        }

        /// <summary> The Saturation of the Spot </summary>
        public float Saturation { get; set; }

        /// <summary> The ID of the Booking the spot should follow. Same channel only. </summary>
        public Guid? FollowedByBookingID { get; set; }

        /// <summary> The order of the scheduled spot in the channel cycle </summary>
        public int ChannelOrder { get; set; }

        /// <summary> Channel Sub Loop Duration </summary>
        public int ChannelDuration { get; set; }

        /// <summary> Can this spot be replaced by a programmatic spot? </summary> 
        public bool IsBumpableByProgrammatic { get; }

        public IList<Guid> SeparationCategoryIDs { get; set; }

        public Guid? InterruptSourceID { get; set; }

        public InterruptSource? InterruptSource { get; set; }

        public ExecutionPriority ExecutionPriority { get; set; }

        public EmergencyMessage EmergencyMessage { get; set; }

        public TakeOverMessage TakeOverMessage { get; set; }

        public bool MustSkip
        {
            get
            {
                lock (_mustSkipMutex)
                {
                    return _mustSkip;
                }
            }
            set
            {
                lock (_mustSkipMutex)
                {
                    _mustSkip = value;
                }
            }
        }

        public DateTime EstimatedDisplayDateTime
        {
            get
            {
                lock (_estimatedDisplayDateTimeMutex)
                {
                    return _estimatedDisplayDateTime;
                }
            }
            set
            {
                lock (_estimatedDisplayDateTimeMutex)
                {
                    _estimatedDisplayDateTime = value;
                }
            }
        }

        /// <summary>
        /// The lock covers only reading or replacing the list reference, not access to the list's
        /// items.
        /// </summary>
        public List<Ad> ProgrammaticAds
        {
            get
            {
                lock (_programmaticAdsMutex)
                {
                    return _programmaticAds;
                }
            }
            set
            {
                lock (_programmaticAdsMutex)
                {
                    _programmaticAds = value;
                }
            }
        }

        public string CustomParams { get; set; }

        /// <summary>
        /// Bundle stays null with this constructor alone; GetExecution, ProgrammaticSpotType and
        /// DebuggerDetails enumerate it, so UpdateBundleDesigns must run first.
        /// </summary>
        public Spot(int durationS, int spotDurationReduction)
        {
            DurationS = durationS;
            RunInSync = false;
            SkipSavingPlaylog = false;
            _spotDurationReduction = spotDurationReduction;
        }

        /// <summary>
        /// The designs are copied into a new list wrapped read-only, so later changes to the
        /// caller's sequence leave the bundle alone.
        /// </summary>
        public Spot(int durationS, int spotDurationReduction, IEnumerable<IDesign> bundle)
            : this(durationS, spotDurationReduction)
        {
            if (bundle == null)
            {
                throw new ArgumentNullException("bundle");
            }

            Bundle = new ReadOnlyCollection<IDesign>(bundle.ToList());
        }

        /// <summary>
        /// IsBumpableByProgrammatic has no setter, so this is the only place it gets a value; Loop,
        /// ChannelDuration and the interrupt and message members are left for the caller.
        /// </summary>
        public Spot(int durationS, int spotDurationReduction, IEnumerable<IDesign> bundle, Guid? bookingID, float saturation, Guid? followedByBookingID, int channelOrder, bool isBumpableByProgrammatic, IList<Guid> separationCategoryIDs, Guid? takeOverID = null)
            : this(durationS, spotDurationReduction, bundle)
        {
            BookingID = bookingID;
            TakeOverID = takeOverID;
            Saturation = saturation;
            FollowedByBookingID = followedByBookingID;
            ChannelOrder = channelOrder;
            SeparationCategoryIDs = separationCategoryIDs;
            IsBumpableByProgrammatic = isBumpableByProgrammatic;
        }

        /// <summary>
        /// Accepts a design only if its DesignID matches one in the bundle, and the given instance,
        /// not the bundle's, becomes current. A null or unmatched design returns null and leaves
        /// the current design unchanged.
        /// </summary>
        public IExecution GetExecution(IDesign d, Ad programmaticAd)
        {
            if (d == null)
            {
                return null;
            }

            // _design must be set before the Execution is built, because its constructor copies
            // Design from this spot.
            if (Bundle.Any(x => x.DesignID == d.DesignID))
            {
                _design = d;
                return new Execution(this, programmaticAd);
            }

            return null;
        }

        /// <summary>
        /// The current design is overwritten even when the selector returns null, so a failed
        /// selection also clears it; the execution starts without a programmatic ad.
        /// </summary>
        public IExecution GetExecution(IDesignSelector selector)
        {
            _design = selector.Select(Bundle);

            if (_design != null)
            {
                return new Execution(this, null);
            }

            return null;
        }

        /// <summary>
        /// Asks the selector to Peek rather than Select, but still replaces the spot's current
        /// design, null included.
        /// </summary>
        public IExecution PeekExecution(IDesignSelector selector)
        {
            _design = selector.Peek(Bundle);

            if (_design != null)
            {
                return new Execution(this, null);
            }

            return null;
        }

        /// <summary>
        /// The kind of programmatic ad the spot can play.
        /// </summary>
        public ProgrammaticSpotType ProgrammaticSpotType
        {
            // Checks run in order, so a booked spot is Scheduled even when the loop also uses
            // programmatic for unsold time, and Reserved applies only to an empty bundle in a loop
            // without that option. Example: ad serving on, bumpable, no booking, option off and no
            // designs gives Reserved; any design in the bundle gives None.
            get
            {
                if (Loop != null && Loop.EnableAdServing && IsBumpableByProgrammatic)
                {
                    if (BookingID.HasValue)
                    {
                        return ProgrammaticSpotType.Scheduled;
                    }

                    if (Loop.UseProgrammaticForUnsoldTime)
                    {
                        return ProgrammaticSpotType.Unsold;
                    }

                    if (!Bundle.Any())
                    {
                        return ProgrammaticSpotType.Reserved;
                    }
                }  

                return ProgrammaticSpotType.None;
            }
        }

        public int AdjustedDurationInMs
        {
            get
            {
                // int.MaxValue is returned before the multiplication by 1000 below.
                if (DurationS == int.MaxValue)
                {
                    return DurationS;
                }
 
                // One read of the list: another thread may replace it meanwhile.
                var selectedMediaFile = ProgrammaticAds?.FirstOrDefault()?.SelectedMediaFile;
                // The first attached ad's selected media file sets the length, whatever the design
                // says.
                if (selectedMediaFile != null)
                {
                    return selectedMediaFile.DurationMs;
                }

                var playBackDurationMs = DurationS * 1000;

                // With no current design only the reduction applies: 10 s with a 200 ms reduction
                // gives 9800.
                if (Design == null)
                {
                    return playBackDurationMs - _spotDurationReduction;
                }

                // Videos and fallback designs shorter than the slot play their own length, raised
                // to the design minimum, with no reduction: slot 10000, video 7000, minimum 5000
                // gives 7000. A design length of zero uses the slot length, or the minimum if that
                // is at least as large.
                if (Design.MediaType == MediaType.Video || Design.IsFallback)
                {
                    if (Design.DurationMs < playBackDurationMs)
                    {
                        if (Design.DurationMs == 0)
                        {
                            if (playBackDurationMs <= Design.MinimumDurationMs)
                            {
                                return Design.MinimumDurationMs;
                            }

                            return playBackDurationMs;
                        }
                        if (Design.MinimumDurationMs <= Design.DurationMs)
                        {
                            return Design.DurationMs;
                        }

                        return Design.MinimumDurationMs;
                    }
                }

                // A longer design marked PlayToEnd keeps its full length: slot 10000, design 15000
                // gives 15000, or the minimum if larger. Videos at or above the slot length also
                // reach this check.
                if (Design.DurationMs > playBackDurationMs && Design.PlayToEnd)
                {
                    if (Design.MinimumDurationMs <= Design.DurationMs)
                    {
                        return Design.DurationMs;
                    }

                    return Design.MinimumDurationMs;
                }

                // Every other case plays the slot minus the reduction, never less than the design
                // minimum: slot 10000, reduction 200, minimum 12000 gives 12000.
                if (Design.MinimumDurationMs <= playBackDurationMs - _spotDurationReduction)
                {
                    return playBackDurationMs - _spotDurationReduction;
                }

                return Design.MinimumDurationMs;
            }
        }

        /// <summary>
        /// The bundle becomes this one design, so from then on GetExecution(design, ad) accepts
        /// only its DesignID.
        /// </summary>
        public void ChangeDesign(IDesign design)
        {
            UpdateBundleDesigns(new List<IDesign> { design });
            _design = design;
        }

        public string DebuggerDetails()
        {
            var spotType = "<empty>";
            var bundleId = "<none>";
            if (Bundle.Any())
            {
                // An empty Guid counts as no booking here.
                var isBooking = BookingID.HasValue && BookingID.Value != Guid.Empty;

                var design = Bundle.First();
                bundleId = Bundle.First().DesignID.ToString();

                if (design.ContentTypeID == ContentType.Advertising)
                {
                    spotType = "Advertising";
                }
                else if (design.ContentTypeID == ContentType.Editorial)
                {
                    spotType = isBooking ? "Booked Editorial" : "Floating Editorial";
                }
                else if (design.ContentTypeID == ContentType.Filler)
                {
                    spotType = isBooking ? "Booked Filler" : "Floating Filler";
                }
                else
                {
                    bundleId = "<none>";
                }
            }

            return string.Format("{0} designs in Bundle {1} {2}. Design: {3}", Bundle.Count(), spotType, Bundle.Any() ? Bundle.First().BundleID.ToString() : "<no ID>", bundleId);
        }

        /// <summary>
        /// The list is copied, so the caller may keep changing it; a null list throws
        /// ArgumentNullException from ToList.
        /// </summary>
        public void UpdateBundleDesigns(List<IDesign> bundleDesigns)
        {
            Bundle = new ReadOnlyCollection<IDesign>(bundleDesigns.ToList());
        }
    }
}
