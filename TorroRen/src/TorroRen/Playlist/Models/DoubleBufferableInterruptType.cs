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

		// The same values as ExecutionPriority.Temporary and Repeating, which the GUI casts to this type.
		ProgrammaticTrigger = 1,
		LightbulbAudience = 2,
	}
}
