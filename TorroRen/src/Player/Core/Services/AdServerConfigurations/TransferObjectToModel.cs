using Elnero.Playback.Client.Shared.Programmatic.Models;

namespace Player.Core.Services.AdServerConfigurations
{
	/// <summary>
	/// Turns the ad-server settings received from the CMS into the programmatic model.
	/// </summary>
	public static class TransferObjectToModel
	{
		public static AdServerConfiguration FromTransferObjectToModel(TorroRen.Common.AdServerConfiguration transferObject)
		{
			return new AdServerConfiguration
			{
				Name = transferObject.Name,
				AdRequestUrl = transferObject.AdRequestUrl,
				CreativePreCachingUrl = transferObject.CreativePreCachingUrl,
				ApiKey = transferObject.ApiKey,
				Priority = transferObject.Priority
			};
		}
	}
}
