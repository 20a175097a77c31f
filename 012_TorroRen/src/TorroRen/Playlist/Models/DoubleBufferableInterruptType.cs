namespace TorroRen.Playlist.Models
{
	/// <summary>
	/// Defines the logical layer of interrupt that has "higher" logirithmic interruption, So to allow 
	/// them not only to interrupt, but also to double buffer.
	/// </summary>
	public enum DoubleBufferableInterruptType
	{
		OverrideTakeOver = 10,
		OverrideEmergency = 30,
	}
}
