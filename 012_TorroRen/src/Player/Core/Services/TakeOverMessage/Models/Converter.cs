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
                StartUTC = DateTimeUtil.FromTimeT(message.StartUTC).ToUniversalTime(),
                EndUTC = DateTimeUtil.FromTimeT(message.EndUTC).ToUniversalTime(),
                SpotLength = message.SpotLength,
            };
    }
    
    }
}
