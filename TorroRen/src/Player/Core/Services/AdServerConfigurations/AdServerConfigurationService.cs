/*
 * Connects ad server configurations to a request-response cycle: GetRequest supplies the request,
 * OnResponse maps the returned transfer objects to models and saves them through the manager, and
 * GetAdServerConfigurations reads them back from that same manager, the only shared state.
 */
using System;
using System.Collections.Generic;
using Agatha.Common;
using TorroRen.ServiceStack;
using TorroRen.Common;
using System.Linq;
using Elnero.Playback.Client.Shared.Logging;
using Elnero.Playback.Client.Shared.Programmatic.Models;
using AdServerConfiguration = Elnero.Playback.Client.Shared.Programmatic.Models.AdServerConfiguration;

namespace Player.Core.Services.AdServerConfigurations
{
	public class AdServerConfigurationService : IService, IRequestResponseService, IAdServerConfigurationService, IDisposable
	{
		string IService.ServiceName { get { return "Player.Core.Services.AdServerConfiguration.AdServerConfigurationService"; } }

		private static readonly ILogger Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		private readonly IAdServerConfigurationManager _manager = new AdServerConfigurationManager();

		public IList<AdServerConfiguration> GetAdServerConfigurations()
		{
			return _manager.Load().ToList();
		}

		public Request GetRequest()
		{
			return new AdServerConfigurationRequest();
		}

		public void OnResponse(Response response)
		{
			var configResponse = response as AdServerConfigurationResponse;

			// A missing or differently typed response, or a null configuration list, falls back to
			// an empty list, so Save still runs and gets zero items rather than null.
			var adConfigs = configResponse?.AdServerConfigurations?.Select(TransferObjectToModel.FromTransferObjectToModel).ToList() ?? new List<AdServerConfiguration>();
			
			_manager.Save(adConfigs);
		}

		#region IDisposable

		private bool _disposed;

		~AdServerConfigurationService()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			if (_disposed)
			{
				return;
			}

			// Nothing is released here; the flag only makes repeated calls return early at the
			// check above.
			_disposed = true;
		}

		#endregion
	}
}
