/*
 * Declares a check that takes a design and a list of dynamic content refresh entries and returns a
 * boolean.
 */
using System.Collections.Generic;
using TorroRen.DynamicContentRefresh;
using TorroRen.Playlist.Interfaces;

namespace Player.Core.Services.DesignCondition
{
	public interface IDesignConditionEvaluator
	{
		bool EvaluateDesignConditions(IDesign d, List<DynamicContentRefreshInfo> conditionsWithValues);
	}
}
