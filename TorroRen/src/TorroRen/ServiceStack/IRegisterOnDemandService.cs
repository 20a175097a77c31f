namespace TorroRen.ServiceStack
{
	/// <summary>
	/// A service that ServiceManager.Get creates and registers on first use when it is not yet registered.
	/// </summary>
	public interface IRegisterOnDemandService : IService
	{
	}
}
