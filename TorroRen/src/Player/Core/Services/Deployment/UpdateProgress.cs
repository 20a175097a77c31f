namespace Player.Core.Services.Deployment
{
	/// <summary>
	/// Defines the progression of the update.
	/// </summary>
	public enum UpdateProgress
	{
		NotStarted,
		Downloading,
		Unpacking,
		Validating,
		Finalising,
		Complete
	}
}
