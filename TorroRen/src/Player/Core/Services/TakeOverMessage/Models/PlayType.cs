namespace Player.Core.Services.TakeOverMessage.Models
{
	/// <summary>
	/// Defines the way in which the player takes over the content.
	/// </summary>
	public enum PlayType
	{
		/// <summary>
		/// Start the takeover content immediatley, cancelling the current content if necessary
		/// </summary>
		Override,
		/// <summary>
		/// Resume the takeover content at the conclusion of the current content. 
		/// </summary>
		Resume,
		/// <summary>
		/// Prepare the takeover content to start at the conclusion of the current content, but continue playing the 
		/// current content until the current content finished and the tiem comes to play the takeover content.
		/// </summary>
		Prepare
	}
}
