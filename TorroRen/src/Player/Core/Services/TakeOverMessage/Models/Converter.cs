/*
 * Copies a TorroRen.Common take-over scheduled message into the player's TakeOverMessage model,
 * mapping TakeOverID to TakeOverMessageID and turning the UTC start and end into DateTime through
 * TimeTExtensions.ToDateTime.
 */
using System;
using Hyena;

namespace Player.Core.Services.TakeOverMessage.Models
{
    public class Converter
    {
        public static TakeOverMessage TakeOverMessage(TorroRen.Common.TakeOverScheduledMessage message)
        {
            return new TakeOverMessage
            {
                TakeOverMessageID = message.TakeOverID,
                ZoneID = message.ZoneID,
                BundleID = message.BundleID,
                IsOverrideLoop = message.IsOverrideLoop,
                StartUTC = TorroRen.TimeTExtensions.ToDateTime(message.StartUTC),
                EndUTC = TorroRen.TimeTExtensions.ToDateTime(message.EndUTC),
                SpotLength = message.SpotLength,
            };
    }
    
    }
}
