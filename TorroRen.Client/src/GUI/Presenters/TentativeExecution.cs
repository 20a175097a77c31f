using TorroRen.Playlist.Interfaces;

namespace TorroRen.GUI.Presenters
{
	/// <summary>
	/// Tentative execution
	/// </summary>
    public class TentativeExecution
    {
		/// <summary>
		/// Initializes a new instance of the <see cref="TentativeExecution"/> class.
		/// </summary>
		/// <param name="execution">The execution.</param>
		/// <param name="spotFromPlaylist">The spot from playlist.</param>
        public TentativeExecution(IExecution execution, ISpot spotFromPlaylist)
        {
            Execution = execution;
            SpotFromPlaylist = spotFromPlaylist;
        }

		/// <summary>
		/// Initializes a new instance of the <see cref="TentativeExecution"/> class.
		/// </summary>
		/// <param name="execution">The execution.</param>
		public TentativeExecution(IExecution execution)
        {
            Execution = execution;
            SpotFromPlaylist = null;
        }

		/// <summary>
		/// Gets the execution.
		/// </summary>
		/// <value>
		/// The execution.
		/// </value>
        public IExecution Execution { get; }

		/// <summary>
		/// Gets the spot from playlist.
		/// </summary>
		/// <value>
		/// The spot from playlist.
		/// </value>
        public ISpot SpotFromPlaylist { get; }
    }
}
