/*
 * Carries a list of fetched programmatic ads to event handlers. The constructor stores the
 * caller's own list, so later changes to that list are visible to handlers.
 */
using System.Collections.Generic;
using Elnero.Playback.Client.Shared.Programmatic.Models;

namespace TorroRen.Playlist.EventArgs
{
    /// <summary>
    /// Defines the <see cref="ProgrammaticAdFetchedEventArgs" />
    /// </summary>
    public class ProgrammaticAdFetchedEventArgs : System.EventArgs
    {
        public List<Ad> ProgrammaticAds { get; }

        public ProgrammaticAdFetchedEventArgs(List<Ad> programmaticAds)
        {
            ProgrammaticAds = programmaticAds;
        }
    }
}
