/*
 * Declares saving an emergency message response and reading a nullable UTC check-in time.
 */
using System;
using TorroRen.Common;

namespace Player.Core.Services.EmergencyMessage.Interfaces
{
	public interface IEmergencyMessageManager
	{
		void Save(EmergencyMessageResponse response);
		DateTime? GetLastEmergencyMessageCheckInUtcTime();
	}
}
