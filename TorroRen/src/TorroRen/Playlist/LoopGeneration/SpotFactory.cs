/*
 * Builds loop-generator spots, each wrapping a player-side Models.Spot in OriginalSpot; unlike
 * ClockSyncSpotFactory, it leaves design durations untouched. Emergency and take-over messages are
 * indexed by ID at construction. CreateEmergencySpot and CreateTakeOverSpot build a plain spot
 * through Create, then attach the matching message to the inner Models.Spot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elnero.Playback.LoopGenerator.Interfaces;
using TorroRen.Playlist.Interfaces;
using Player.Core.Services.EmergencyMessage.Models;
using Player.Core.Services.TakeOverMessage.Models;

namespace TorroRen.Playlist.LoopGeneration
{
    public class SpotFactory : ISpotFactory
    {
        /// <summary>
        /// Only passed on to each Models.Spot constructor.
        /// </summary>
        readonly int _spotDurationReduction;
        private readonly ILookup<Guid, EmergencyMessage> _emergencyMessageLookup;
        private readonly ILookup<Guid, TakeOverMessage> _takeoverMessagesLookup;

        public SpotFactory(int spotDurationReduction, IList<EmergencyMessage> emergencyMessages,IList<TakeOverMessage> takeoverMessages)
        {
            _spotDurationReduction = spotDurationReduction;
            // ToLookup keeps every message that shares an ID and returns an empty group for an
            // unknown ID, and the lookups below rely on this.
            _emergencyMessageLookup = emergencyMessages.ToLookup(e => e.EmergencyMessageID, e => e);
            _takeoverMessagesLookup = takeoverMessages.ToLookup(t => t.TakeOverMessageID, t => t);
        }

        public Elnero.Playback.LoopGenerator.Models.Spot Create(int durationS, IEnumerable<Elnero.Playback.LoopGenerator.Models.Design> bundle, Guid? bookingID, float saturation, Guid? followedByBookingID, Guid? channelID, int channelOrder, int channelDuration, bool isBumpableByProgrammatic, IList<Guid> separationCategoryIDs)
        {
            // The bundle is enumerated here into a stored list, while the same IEnumerable is also
            // kept as the outer spot's Bundle.
            List<IDesign> designList = bundle.Select(x => (IDesign)x.OriginalDesign).ToList();

            //OriginalDesign is a reference type and ORIGINAL DESIGN IS NOT COPIED  TAKE CARE!
            Models.Spot originalSpot = new Models.Spot(durationS, _spotDurationReduction, designList, bookingID, saturation, followedByBookingID, channelOrder, isBumpableByProgrammatic, separationCategoryIDs)
            {
                ChannelDuration = channelDuration
            };

            // ChannelID is stored only on this outer spot; the inner Models.Spot gets the other
            // values through its constructor and initializer.
            return new Elnero.Playback.LoopGenerator.Models.Spot
            {
                BookingID = bookingID,
                Bundle = bundle,
                ChannelID = channelID,
                ChannelOrder = channelOrder,
                ChannelDuration = channelDuration,
                DurationS = durationS,
                FollowedByBookingID = followedByBookingID,
                IsBumpableByProgrammatic = isBumpableByProgrammatic,
                Saturation = saturation,
                SeparationCategoryIDs = separationCategoryIDs,
                OriginalSpot = originalSpot
            };
        }

        public Elnero.Playback.LoopGenerator.Models.Spot CreateEmergencySpot(Elnero.Playback.LoopGenerator.Models.EmergencyMessage emergency, int durationS, IEnumerable<Elnero.Playback.LoopGenerator.Models.Design> bundle, Guid? channelID, int channelOrder, int channelDuration, bool isBumpableByProgrammatic, IList<Guid> separationCategoryIDs)
        {
            // Special spots always pass a null booking and follow-up booking, saturation 1, and
            // false for bumpable, whatever isBumpableByProgrammatic says.
            var spot = Create(durationS, bundle, null, 1, null, channelID, channelOrder, channelDuration, false, separationCategoryIDs);
            var originalSpot = ((Models.Spot)spot.OriginalSpot);
            // FirstOrDefault gives the first message listed for that ID, or null when there is
            // none, so EmergencyMessage may stay null.
            originalSpot.EmergencyMessage = _emergencyMessageLookup[emergency.EmergencyId].FirstOrDefault();
            return spot;
        }

        public Elnero.Playback.LoopGenerator.Models.Spot CreateTakeOverSpot(Elnero.Playback.LoopGenerator.Models.TakeOverMessage takeOver, int durationS, IEnumerable<Elnero.Playback.LoopGenerator.Models.Design> bundle, Guid? channelID, int channelOrder, int channelDuration, bool isBumpableByProgrammatic, IList<Guid> separationCategoryIDs)
        {
            var spot = Create(durationS, bundle, null, 1, null, channelID, channelOrder, channelDuration, false, separationCategoryIDs);
            // TakeOverID is copied to both spots before the message is looked up. A missing
            // message leaves TakeOverMessage null, but both IDs are still set.
            spot.TakeOverID = takeOver.TakeOverID;
            var originalSpot = ((Models.Spot)spot.OriginalSpot);
            originalSpot.TakeOverID = takeOver.TakeOverID;
            originalSpot.TakeOverMessage = _takeoverMessagesLookup[takeOver.TakeOverID].FirstOrDefault();
            return spot;
        }
    }
}
