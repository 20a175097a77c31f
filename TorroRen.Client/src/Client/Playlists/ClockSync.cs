/*
 * Exposes a single read-only DateTime as a fixed, shared reference start point.
 */
using System;
using TorroRen.Library;
using TorroRen.Playlist.Interfaces;


namespace TorroRen.Client.Playlists
{
    public static class ClockSync
    {
        public static readonly DateTime BaseStartPoint = new DateTime(year: 2015, month: 1, day: 1);
    }
}
