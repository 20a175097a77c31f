using System;

namespace TorroRen.ServiceStack
{
	/// <summary>
	/// A service loaded from the add-in extension point /TorroRen/ServiceManager/Service.
	/// </summary>
	public interface IExtensionService : IInitialiseService, IDisposable
	{
	}
}
