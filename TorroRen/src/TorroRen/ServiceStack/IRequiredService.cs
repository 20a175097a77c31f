namespace TorroRen.ServiceStack
{
	/// <summary>
	/// A service without which the player cannot run: ServiceManager rethrows its start-up errors.
	/// </summary>
	public interface IRequiredService : IService
	{
	}
}
