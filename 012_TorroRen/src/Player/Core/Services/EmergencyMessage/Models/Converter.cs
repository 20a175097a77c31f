using Hyena;
using EmergencyMessage = Player.Core.Services.EmergencyMessage.Models.EmergencyMessage;

namespace Player.Core.Services.EmergencyMessage.Models
{
    public class Converter
    {
        public static EmergencyMessage Emergency(TorroRen.Common.EmergencyMessage message)
        {
            return new EmergencyMessage
            {
                EmergencyMessageID = message.EmergencyMessageID,
                ZoneID = message.ZoneID,
                AppendLoop = message.AppendLoop,
                OverrideLoop = message.OverrideLoop,
                AppendLoopEndUTC = DateTimeUtil.FromTimeT(message.AppendLoopEndUTC).ToUniversalTime(),
                AppendLoopStartUTC = DateTimeUtil.FromTimeT(message.AppendLoopStartUTC).ToUniversalTime(),
                OverrideLoopEndUTC = DateTimeUtil.FromTimeT(message.OverrideLoopEndUTC).ToUniversalTime(),
                OverrideLoopStartUTC = DateTimeUtil.FromTimeT(message.OverrideLoopStartUTC).ToUniversalTime(),
                SpotLength = message.SpotLength,
                Saturation = message.Saturation,
                BundleID = message.BundleID
            };
        }
    }
}
