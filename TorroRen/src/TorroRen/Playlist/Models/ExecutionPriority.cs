namespace TorroRen.Playlist.Models
{
	/// <summary>
	/// Defines the priority for the execution, which allows the principal player engine logic,
	/// to do things like evaluate booking truncation, or choose the appropriate parent or secondary 
	/// screen if there are simultaneous executions playing
	/// </summary>
	public enum ExecutionPriority
	{
		//this needs to be regular
		Regular = 0,

		OverrideTakeOver = 10,

		EventTriggeredTakeOver = 20,

		OverrideEmergency = 30,
		/// <summary>
        /// New Interrupt Types supported by Takeover scheduled interrupt and player "Push" (to add to normal takeover)
        /// </summary>
        InterruptBundle = 40,

        // The GUI's interrupt kinds.
        Temporary = 1,
        Repeating = 2,
        Interrupt = InterruptBundle,
        PollItOn = 42,
        EventAlert = 43,
        TCPInterrupt = 50,
        Custom = 60
	}
}
