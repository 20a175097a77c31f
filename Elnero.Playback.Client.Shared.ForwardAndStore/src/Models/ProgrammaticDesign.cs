namespace Elnero.Playback.Client.Shared.ForwardAndStore.Models
{
	public class ProgrammaticDesign
    {
		// Url of the media player must play
		public string MediaUrl { get; set; }

		// File name fo the media plyer must play
		public string FileUrn { get; set; }

		public ProgrammaticDesignExtensions Extensions { get; set; }
	}

	public class ProgrammaticDesignExtensions
	{
		public ForwardAndStoreAttribute ForwardAndStoreAttributes { get; set; }
	}
}
