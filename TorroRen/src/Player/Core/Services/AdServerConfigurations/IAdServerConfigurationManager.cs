/*
 * Declares a contract that loads a sequence of ad server configurations and saves a supplied list
 * of them.
 */
using System.Collections.Generic;
using Elnero.Playback.Client.Shared.Programmatic.Models;

namespace Player.Core.Services.AdServerConfigurations
{
	public interface IAdServerConfigurationManager
	{
		IEnumerable<AdServerConfiguration> Load();
		void Save(IList<AdServerConfiguration> adServerConfigurations);

	}
}
