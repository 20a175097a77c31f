/*
 * Service that adds an Initialise step on top of IService's name.
 */
using TorroRen.ServiceStack;

namespace TorroRen.ServiceStack
{
	public interface IInitialiseService : IService
	{
		void Initialise();

	}
}
