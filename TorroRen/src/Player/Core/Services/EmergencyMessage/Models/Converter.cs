/*
 * Copies a TorroRen.Common emergency message into the player's EmergencyMessage model field by
 * field, turning the four UTC window bounds into DateTime through TimeTExtensions.ToDateTime;
 * Designs is not set, so it stays null.
 */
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
                AppendLoopEndUTC = TorroRen.TimeTExtensions.ToDateTime(message.AppendLoopEndUTC),
                AppendLoopStartUTC = TorroRen.TimeTExtensions.ToDateTime(message.AppendLoopStartUTC),
                OverrideLoopEndUTC = TorroRen.TimeTExtensions.ToDateTime(message.OverrideLoopEndUTC),
                OverrideLoopStartUTC = TorroRen.TimeTExtensions.ToDateTime(message.OverrideLoopStartUTC),
                SpotLength = message.SpotLength,
                Saturation = message.Saturation,
                BundleID = message.BundleID
            };
        }
    }
}
