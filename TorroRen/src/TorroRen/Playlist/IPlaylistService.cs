/*
 * Builds one ILoop for a zone at a given time, from the zone size, slave and clock-sync flags, an
 * unroll switch and an optional iteration number.
 */
using System;
using System.Drawing;
using TorroRen.Playlist.Interfaces;

namespace TorroRen.Playlist {
  public interface IPlaylistService {
    ILoop GenerateLoop(DateTime asOfDateTime, Guid zoneID, Size zoneSize, bool isSlaveZone, bool forceUnrollLoop, int? loopIterationNumber, bool isClockSyncEnabled);
  }
}
