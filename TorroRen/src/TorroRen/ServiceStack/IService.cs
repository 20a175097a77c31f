/*
 * Gives each service a name and declares handler delegates for service started and initialized
 * notifications.
 */
namespace TorroRen.ServiceStack
{
	public interface IService
	{
		string ServiceName { get; }
	}

	public delegate void ServiceStartedHandler(ServiceStartedArgs args);

	public delegate void ServiceInitializedHandler(ServiceInitializedArgs args);
}
