/*
 * Links a design to a content category by their IDs.
 */
using System;

namespace TorroRen.Playlist.Interfaces
{
	public interface IDesignContentCategory
	{
		Guid DesignContentCategoryID { get; set; }
		Guid DesignID { get; set; }
		Guid ContentCategoryID { get; set; }
	}
}
