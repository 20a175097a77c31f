using System;

namespace TorroRen.Playlist.EventArgs
{
    /// <summary>
    /// Defines the <see cref="GeneratePlaylistEventArgs" />
    /// </summary>
    public class GeneratePlaylistEventArgs : System.EventArgs
    {
        /// <summary>
        /// Gets the AsOfDateTime
        /// </summary>
        public DateTime AsOfDateTime { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="GeneratePlaylistEventArgs"/> class.
        /// </summary>
        public GeneratePlaylistEventArgs()
        {
            AsOfDateTime = DateTime.Now;
        }

        public GeneratePlaylistEventArgs(DateTime asOfDateTime)
        {
            AsOfDateTime = asOfDateTime;
        }
    }
}
