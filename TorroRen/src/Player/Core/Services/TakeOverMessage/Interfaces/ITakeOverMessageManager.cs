/*
 * Declares a single operation that saves a take-over response.
 */
using TorroRen.Common;

namespace Player.Core.Services.TakeOverMessage.Interfaces
{
	public interface ITakeOverMessageManager
	{
		void Save(TakeOverResponse response);
	}
}
