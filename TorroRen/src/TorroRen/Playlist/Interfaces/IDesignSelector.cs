/*
 * Chooses a design from a bundle through Select or Peek, and resets rank per bundle ID.
 */
using System;
using System.Collections.Generic;

namespace TorroRen.Playlist.Interfaces
{
	public interface IDesignSelector
	{
		IDesign Select(IEnumerable<IDesign> bundle);
		IDesign Peek(IEnumerable<IDesign> bundle);
		void ResetRank(Guid bundleID);
	}
}
