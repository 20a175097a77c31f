/*
 * Enumerates programmatic spot kinds, with None first and therefore the default value.
 */
namespace TorroRen.Playlist.Models
{
	public enum ProgrammaticSpotType
	{
		None,
		Scheduled,
		Unsold,
		Reserved
	}
}
