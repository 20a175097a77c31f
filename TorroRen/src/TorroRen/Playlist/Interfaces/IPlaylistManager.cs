/*
 * Disposable store for playlist data, visible only inside its assembly. Save writes zone loops,
 * loop spots, designs, design events, content categories and channel sub-loops as TorroRen.Common
 * records, while the reads return interface types. These are designs per bundle sized to a zone,
 * ILoop objects generated or active for a zone and time, and GetNextLoops pairing IZoneLoop and
 * IDesign lists for a time window. Programmatic designs, and the last creative caching request per
 * ad server and zone, are saved and read through separate methods.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Elnero.Playback.Client.Shared;
using TorroRen.Common;

namespace TorroRen.Playlist.Interfaces
{
    interface IPlaylistManager: IDisposable
    {
        IList<IDesign> GetBundleDesigns(Guid bundleID, Size zoneSize);

        ILoop GenerateLoop(Guid zoneID, Size zoneSize, DateTime time, bool isSlaveZone, bool forceUnrollLoop, int? loopIterationNumber, bool isClockSyncEnabled);

        ILoop GetActiveZoneLoop(Guid zoneID, DateTime time);

        IList<IDesign> GetDesignsWithForwardAndStore();

        IList<IProgrammaticDesign> GetProgrammaticDesigns();

        int GetLongestDesignDurationMs();

        void Save(
            IList<TorroRen.Common.ZoneLoop> zoneLoops,
            IList<TorroRen.Common.ZoneLoopSpot> zoneLoopSpots,
            IList<TorroRen.Common.Design> designs,
            IList<TorroRen.Common.DesignEvent> designEvents,
            IList<TorroRen.Common.DesignContentCategory> designContentCategories,
            IList<ChannelSubLoop> channelSubLoops
        );

        void SaveProgrammaticDesigns(IList<IProgrammaticDesign> designs);

        System.Tuple<IList<IZoneLoop>, IList<IDesign>> GetNextLoops(
            Guid zoneID, 
            Size zoneSize, 
            DateTime startDateTime, 
            DateTime endDateTime
        );

        void SaveLastCreativeCachingRequestSent(
			string adServerName,
			Guid zoneId,
			long lastRequestProcessedEpochUtc);
		
		long GetLastCreativeCachingRequestSent(
			string adServerName,
			Guid zoneId);

	    IList<Guid> GetDesignsIDs();
    }
}
