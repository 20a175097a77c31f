/*
 * Disposable contract that loads operating times as a list and saves a given list back, so callers
 * must dispose it.
 */
using System;
using System.Collections.Generic;
using TorroRen.Common;

namespace Player.Core.Services.OperatingHours.Interfaces
{
	public interface IOperatingTimesManager : IDisposable
	{
		IList<OperatingTime> LoadOperatingTimes();
		void SaveOperatingTimes(IList<OperatingTime> operatingTimes);
	}
}
