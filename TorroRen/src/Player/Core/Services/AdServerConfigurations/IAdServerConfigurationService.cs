/*
 * Declares one query that returns the ad server configurations as a list.
 */
using System.Collections.Generic;
using Elnero.Playback.Client.Shared.Programmatic.Models;

namespace Player.Core.Services.AdServerConfigurations
{
	public interface IAdServerConfigurationService
	{
		IList<AdServerConfiguration> GetAdServerConfigurations();
	}
}
