/*
 * Service that adds a DelayedInitialise step on top of IService's name.
 */
using TorroRen.ServiceStack;

namespace TorroRen.ServiceStack
{
	public interface IDelayedInitialiseService : IService
	{
		void DelayedInitialise();
	}
}
