/*
 * Keeps the playlist in the local database and turns the zone loop active at a given time into a
 * loop of spots through the loop generator library. Save replaces the stored rows in one
 * transaction, and LoadZoneLoops reads them back per zone, giving each spot the designs of its
 * bundle. GetActiveZoneLoop, GetNextLoops and GenerateLoop all start from LoadZoneLoops.
 * GenerateLoop maps the zone loop, fillers, fallback designs, emergency messages and take-overs to
 * the generator's models, runs a generator from GetLoopGenerator, and maps the chosen spots back
 * to the original Spot and design objects. Programmatic designs and the last ad-server call time
 * per zone are read and written through the same database service.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using Elnero.Playback.Client.Shared.DataAccess;
using Elnero.Playback.Client.Shared.ForwardAndStore;
using Elnero.Playback.Client.Shared.ForwardAndStore.Interfaces;
using Hyena;
using Newtonsoft.Json;
using Player.Core.Services.EmergencyMessage;
using Player.Core.Services.TakeOverMessage;
using TorroRen.Database;
using TorroRen.Playlist.Interfaces;
using TorroRen.Playlist.LoopGeneration;
using TorroRen.Playlist.Models;
using ContentType = Elnero.Playback.LoopGenerator.Enumerations.ContentType;
using Design = TorroRen.Playlist.Models.Design;
using LG = Elnero.Playback.LoopGenerator.Models;
using ServiceManager = TorroRen.ServiceStack.ServiceManager;

namespace TorroRen.Playlist
{
    /// <summary>
    /// Construction, the stored zone loops and the loop generation of the playlist manager.
    /// </summary>
    public partial class PlaylistManager : IPlaylistManager, IDisposable
    {
        /// <summary>
        /// Held by GetProgrammaticDesigns for the whole query, so two calls to it do not read the
        /// table at the same time.
        /// </summary>
        private readonly object _programmaticMutex = new object();
        /// <summary>
        /// Guards _loopGenerators: without it, two GetLoopGenerator calls for a new zone could both
        /// miss the lookup, and the second Dictionary.Add would throw on the duplicate key.
        /// </summary>
        private readonly object _loopGeneratorsMutex = new object();
        /// <summary>
        /// One generator per zone ID, for zones without clock sync only. It is created on first use
        /// and reused, so any state it builds carries over from one generated loop to the next.
        /// </summary>
        private readonly Dictionary<Guid, Elnero.Playback.LoopGenerator.LoopGenerator> _loopGenerators = new Dictionary<Guid, Elnero.Playback.LoopGenerator.LoopGenerator>();
        private readonly IForwardAndStoreRepository _forwardAndStoreRepository;
        private bool _disposed;

        public PlaylistManager()
        {
            // The repository is opened on the same database file the database service uses, and it
            // logs through the manager's logger.
            _forwardAndStoreRepository = new ForwardAndStoreRepository(DatabaseService.DatabaseFile, _logger);
        }

        /// <summary>
        /// True when the design's width/height ratio matches the zone's within 1%. A design or zone
        /// without a size cannot be judged and fits.
        /// </summary>
        protected static bool FitZoneAspectRatio(IDesign design, Size zoneSize)
        {
            // A zero or negative size on either side would make a ratio meaningless or divide by
            // zero, so the check gives up and accepts the design.
            if (design.Width <= 0 || design.Height <= 0 || zoneSize.Width <= 0 || zoneSize.Height <= 0)
                return true;

            var designRatio = (double)design.Width / design.Height;
            var zoneRatio = (double)zoneSize.Width / zoneSize.Height;
            // The tolerance is 1% of the zone's ratio. For a 1920x1080 zone the ratio is 1.7778
            // and the tolerance is 0.0178. A 1366x768 design (1.7786) fits, but a 1080x1920 design
            // (0.5625) does not.
            return Math.Abs(designRatio - zoneRatio) <= zoneRatio * 0.01;
        }

        public IList<IDesign> GetBundleDesigns(Guid bundleID, Size zoneSize)
        {
            // Selects by a BundleID predicate and passes the zone size on to PopulateDesigns,
            // which builds the design list.
            return PopulateDesigns(x => x.BundleID == bundleID, zoneSize);
        }

        #region Save

        /// <summary>
        /// Replaces the stored playlist with the one from the CMS in one transaction. Designs locked
        /// by emergency messages and take-overs stay, and a design stored again keeps its lock.
        /// </summary>
        public void Save(IList<TorroRen.Common.ZoneLoop> zoneLoops,
                         IList<TorroRen.Common.ZoneLoopSpot> zoneLoopSpots,
                         IList<TorroRen.Common.Design> designs,
                         IList<TorroRen.Common.DesignEvent> designEvents,
                         IList<TorroRen.Common.DesignContentCategory> designContentCategories,
                         IList<TorroRen.Common.ChannelSubLoop> channelSubLoops)
        {
            // The dalc is disposed when the block ends, including after the rethrow below.
            using (var dalc = ServiceManager.DatabaseService.CreateDalc())
            {
                IDbTransaction transaction = null;
                try
                {
                    // All deletes and inserts share this transaction. A failure at any step rolls
                    // back to the playlist stored before the call, never to a partly written one.
                    transaction = dalc.StartTransaction();

                    // The deletes run before any insert, and the tables that refer to loops and
                    // designs by ID are cleared before those tables. Only designs with Locked = 0
                    // are removed. Rows written by the static Save with a lock owner survive a
                    // playlist refresh.
                    dalc.Execute(transaction, new List<string>
                    {
                        "delete from CoreChannelSubLoops",
                        "delete from CoreZoneLoopSpots",
                        "delete from CoreZoneLoops",
                        "delete from CoreDesignEvents",
                        "delete from CoreDesignContentCategories",
                        "delete from CoreDesigns where Locked = 0"
                    });

                    // A null list is treated as empty. A missing section therefore leaves its
                    // table cleared rather than throwing.
                    dalc.Update(transaction, ZoneLoopDataObject.UpdateSql, (zoneLoops ?? new List<TorroRen.Common.ZoneLoop>()).Select(zl => new ZoneLoopDataObject
                    {
                        ZoneLoopID = zl.ZoneLoopID,
                        ZoneID = zl.ZoneID,
                        Start = zl.Start,
                        End = zl.End,
                        LengthS = zl.LengthS,
                        FixedSpots = zl.FixedSpots,
                        Overbookable = zl.Overbookable,
                        MinSpotLength = zl.MinSpotLength,
                        MaxSpotLength = zl.MaxSpotLength,
                        EnableAdServing = zl.EnableAdServing,
                        UseProgrammaticForUnsoldTime = zl.UseProgrammaticForUnsoldTime,
                        ReservedProgrammaticContentDurationInSeconds = zl.ReservedProgrammaticContentDurationInSeconds,
                        BookedContentBonusPlaysMaxPercentage = zl.BookedContentBonusPlaysMaxPercentage,
                        BookedContentBonusPlaysMaxRepetition = zl.BookedContentBonusPlaysMaxRepetition
                    }), ZoneLoopDataObject.GenerateParameters, ZoneLoopDataObject.FillParameters);

                    // The spot's Order is stored as PlayOrder, which LoadZoneLoops sorts spots by
                    // when it reads them back.
                    dalc.Update(transaction, ZoneLoopSpotDataObject.UpdateSql, (zoneLoopSpots ?? new List<TorroRen.Common.ZoneLoopSpot>()).Select(s => new ZoneLoopSpotDataObject
                    {
                        ZoneLoopSpotID = s.ZoneLoopSpotID,
                        ZoneLoopID = s.ZoneLoopID,
                        BookingID = s.BookingID,
                        BundleID = s.BundleID,
                        LengthS = s.LengthS,
                        Start = s.Start,
                        End = s.End,
                        PlayOrder = s.Order,
                        Saturation = s.Saturation,
                        FollowedByBookingID = s.FollowedByBookingID,
                        ChannelOrder = s.ChannelOrder,
                        SeparationCategoryIDs = s.SeparationCategoryIDs,
                        IsBumpableByProgrammatic = s.IsBumpableByProgrammatic
                    }), ZoneLoopSpotDataObject.GenerateParameters, ZoneLoopSpotDataObject.FillParameters);

                    // The message's ChannelDuration is in milliseconds, the column in seconds.
                    dalc.Update(transaction, ChannelSubLoopDataObject.UpdateSql, (channelSubLoops ?? new List<TorroRen.Common.ChannelSubLoop>()).Select(c => new ChannelSubLoopDataObject
                    {
                        ZoneLoopID = c.ZoneLoopID,
                        ChannelOrder = c.ChannelOrder,
                        ChannelDurationS = c.ChannelDuration / 1000,
                        ChannelID = c.ChannelID
                    }), ChannelSubLoopDataObject.GenerateParameters, ChannelSubLoopDataObject.FillParameters);

                    // Designs use the lock-preserving statement, unlike the other tables. A CMS
                    // design that is also held by a message is written without losing its lock.
                    dalc.Update(transaction, DesignDataObject.UpdatePreservingLocksSql, (designs ?? new List<TorroRen.Common.Design>()).Select(d =>
                    {
                        // Converter.Design builds the local design, and three fields are then set
                        // from the CMS record before it is copied into a data object.
                        var design = Converter.Design(d);
                        // The CMS value is cast by number onto the local MediaType enum, so both
                        // enums must keep the same numeric values.
                        design.MediaType = (TorroRen.Library.MediaType)d.SplashPlayerMediaType;
                        design.ExternalAdditionalFilesProtocol = Elnero.Playback.Shared.Helpers.EnumHelper.Parse<Elnero.Playback.Client.Shared.Communication.Protocol>(d.ExternalAdditionalFilesProtocol, true, Elnero.Playback.Client.Shared.Communication.Protocol.Ftp);
                        design.MustRespectAspectRatio = d.BundleFilterDesignsByAspectRatio;
                        return ToDataObject(design, new DesignDataObject());
                    }), DesignDataObject.GeneratePreservingLocksParameters, DesignDataObject.FillPreservingLocksParameters);

                    dalc.Update(transaction, DesignEventDataObject.UpdateSql, (designEvents ?? new List<TorroRen.Common.DesignEvent>()).Select(e => new DesignEventDataObject
                    {
                        DesignEventID = e.DesignEventID,
                        DesignID = e.DesignID,
                        TriggerCode = e.TriggerCode,
                        ActionCode = e.ActionCode,
                        Params = e.Params
                    }), DesignEventDataObject.GenerateParameters, DesignEventDataObject.FillParameters);

                    dalc.Update(transaction, DesignContentCategoryDataObject.UpdateSql, (designContentCategories ?? new List<TorroRen.Common.DesignContentCategory>()).Select(c => new DesignContentCategoryDataObject
                    {
                        DesignContentCategoryID = c.DesignContentCategoryID,
                        DesignID = c.DesignID,
                        ContentCategoryID = c.ContentCategoryID
                    }), DesignContentCategoryDataObject.GenerateParameters, DesignContentCategoryDataObject.FillParameters);

                    // Commit runs only after all six tables have been written.
                    dalc.CommitTransaction(transaction);
                }
                catch
                {
                    // The rollback comes before the rethrow, so the caller still gets the original
                    // exception.
                    dalc.RollbackTransaction(transaction);
                    throw;
                }
            }
        }

        /// <summary>
        /// Stores designs of an emergency message or take-over, locked by the given provider, inside
        /// the caller's transaction.
        /// </summary>
        public static void Save(IDalc dalc, IDbTransaction transaction, IEnumerable<Design> designs, Guid lockedBy)
        {
            // Every row gets lockedBy through the DesignDataObject constructor and goes through
            // the plain UpdateSql, so the lock is written. The caller owns the transaction and
            // must commit or roll it back.
            dalc.Update(transaction, DesignDataObject.UpdateSql, designs.Select(d => ToDataObject(d, new DesignDataObject(lockedBy))),
                DesignDataObject.GenerateParameters, DesignDataObject.FillParameters);
        }

        /// <summary>
        /// Copies a design's fields onto the data object passed in and returns it. The object keeps
        /// whatever the caller's constructor set, such as the lock owner. Enum fields are stored as
        /// ints, except the protocol.
        /// </summary>
        private static DesignDataObject ToDataObject(Design d, DesignDataObject ddo)
        {
            ddo.DesignID = d.DesignID;
            ddo.BundleID = d.BundleID;
            ddo.BundleOrder = d.BundleOrder;
            // The stored URN is the design's urnToDownload value.
            ddo.URN = d.urnToDownload;
            ddo.DurationMs = d.DurationMs;
            ddo.Checksum = d.Checksum;
            ddo.PlayToEnd = d.PlayToEnd;
            ddo.Volume = d.Volume;
            ddo.Stretch = (int)d.Stretch;
            ddo.Width = d.Width;
            ddo.Height = d.Height;
            ddo.TriggeredByBundleID = d.TriggeredByBundleID;
            ddo.EnableExternalAdditionalFiles = d.EnableExternalAdditionalFiles;
            ddo.ExternalAdditionalFilesFolderName = d.ExternalAdditionalFilesFolderName;
            ddo.ExternalAdditionalFilesFTPServer = d.ExternalAdditionalFilesFTPServer;
            ddo.ExternalAdditionalFilesFTPUsername = d.ExternalAdditionalFilesFTPUsername;
            ddo.ExternalAdditionalFilesFTPPassword = d.ExternalAdditionalFilesFTPPassword;
            ddo.ExternalAdditionalFilesFTPDirectory = d.ExternalAdditionalFilesFTPDirectory;
            ddo.DisableTransitions = d.DisableTransitions;
            ddo.ValidFromUtc = d.ValidFromUtc;
            ddo.ValidUntilUtc = d.ValidUntilUtc;
            ddo.Saturation = d.Saturation;
            ddo.DesignGroup = d.DesignGroup;
            ddo.DoNotPlay = d.DoNotPlay;
            ddo.ContentTypeID = d.ContentTypeID;
            ddo.IsPriority = d.IsPriority;
            ddo.DownloadPriority = (int)d.DownloadPriority;
            ddo.ProgrammaticModeID = d.ProgrammaticModeID;
            ddo.ProgrammaticUrl = d.ProgrammaticUrl;
            ddo.ForceFullScreen = d.ForceFullScreen;
            ddo.PlayExternalFileAsDesign = d.PlayExternalFileAsDesign;
            ddo.ExternalAdditionalFilesExpirationDelayInMin = d.ExternalAdditionalFilesExpirationDelayInMin;
            ddo.ExternalAdditionalFilesRefreshRateInMin = d.ExternalAdditionalFilesRefreshRateInMin;
            ddo.ExternalAdditionalFileAsDesignNamePattern = d.ExternalAdditionalFileAsDesignNamePattern;
            ddo.MediaType = (int)d.MediaType;
            ddo.SkipSpotIfEmptyVast = d.SkipSpotIfEmptyVast;
            ddo.Attributes = d.Attributes;
            ddo.MustRespectAspectRatio = d.MustRespectAspectRatio;
            // The protocol is stored as the enum's name, the same kind of text Save parses from
            // the CMS record.
            ddo.ExternalAdditionalFilesProtocol = d.ExternalAdditionalFilesProtocol.ToString();
            return ddo;
        }

        #endregion

        #region Programmatic and ad-server calls

        public IList<IProgrammaticDesign> GetProgrammaticDesigns()
        {
            lock (_programmaticMutex)
            {
                using (var dalc = ServiceManager.DatabaseService.CreateDalc())
                {
                    // The query and the ToList both run inside the lock and the using block, so
                    // the rows are read before the dalc is disposed. The Extensions column holds
                    // JSON for ProgrammaticDesignExtensions, and a null column gives null
                    // extensions.
                    return dalc.Query(ProgrammaticDesignDataObject.SelectSql, ProgrammaticDesignDataObject.Read)
                        .Select(p => (IProgrammaticDesign)new ProgrammaticDesign
                        {
                            MediaUrl = p.MediaUrl,
                            FileUrn = p.FileUrn,
                            AdServerHostName = p.AdServerHostName,
                            LastUpdate = p.LastUpdate,
                            IsVpaid = p.IsVpaid,
                            Extensions = p.Extensions == null ? null : JsonConvert.DeserializeObject<ProgrammaticDesignExtensions>(p.Extensions)
                        }).ToList();
                }
            }
        }

        public void SaveLastCreativeCachingRequestSent(string adServerName, Guid zoneId, long lastRequestProcessedEpochUtc)
        {
            using (var dalc = ServiceManager.DatabaseService.CreateDalc())
            {
                // Writes a single row pairing the ad server name and zone with the epoch value
                // given.
                dalc.Update(LastAdServerCallForZoneDataObject.UpdateSql,
                    new[] { new LastAdServerCallForZoneDataObject { AdServerName = adServerName, ZoneId = zoneId, LastCreativeCachingUtcEpoch = lastRequestProcessedEpochUtc } },
                    LastAdServerCallForZoneDataObject.GenerateParameters, LastAdServerCallForZoneDataObject.FillParameters);
            }
        }

        /// <summary>
        /// 0 when no call to that ad server was recorded for the zone.
        /// </summary>
        public long GetLastCreativeCachingRequestSent(string adServerName, Guid zoneId)
        {
            using (var dalc = ServiceManager.DatabaseService.CreateDalc())
            {
                // The filter is appended to the shared select, with the name and zone passed as
                // parameters. FirstOrDefault takes the first matching row, or null when none
                // matches.
                var last = dalc.Query(LastAdServerCallForZoneDataObject.SelectSql + " where AdServerName = @AdServerName and ZoneID = @ZoneID",
                    new List<IDbDataParameter>
                    {
                        dalc.CreateInParameter("@AdServerName", DbType.String, adServerName),
                        dalc.CreateInParameter("@ZoneID", DbType.Guid, zoneId)
                    }, LastAdServerCallForZoneDataObject.Read).FirstOrDefault();
                return last == null ? 0 : last.LastCreativeCachingUtcEpoch;
            }
        }

        #endregion

        #region Zone loops

        /// <summary>
        /// The zone's stored loops, oldest first, with their spots (each holding the designs of its
        /// bundle that fit the zone) and channel sub-loops. Start and End are local times.
        /// </summary>
        private static List<IZoneLoop> LoadZoneLoops(IDalc dalc, Guid zoneID, IList<IDesign> designs)
        {
            // A lookup yields an empty sequence for a missing key. A spot whose bundle has no
            // design in the list gets an empty bundle instead of an exception. Callers that pass
            // an empty design list get every spot with an empty bundle.
            var bundles = designs.ToLookup(d => d.BundleID);
            var zoneLoops = dalc.Query(ZoneLoopDataObject.SelectSqlByZone,
                new List<IDbDataParameter> { dalc.CreateInParameter("@ZoneID", DbType.Guid, zoneID) }, ZoneLoopDataObject.Read).ToList();

            // Loops are sorted by their stored Start, and each loop costs two more queries, one
            // for its sub-loops and one for its spots. Three loops therefore make seven queries.
            return zoneLoops.OrderBy(zl => zl.Start).Select(zl =>
            {
                // Save stored the duration in whole seconds, so multiplying by 1000 turns it back
                // into milliseconds.
                var channelSubLoops = dalc.Query(ChannelSubLoopDataObject.SelectSqlByLoop,
                    new List<IDbDataParameter> { dalc.CreateInParameter("@ZoneLoopID", DbType.Guid, zl.ZoneLoopID) }, ChannelSubLoopDataObject.Read)
                    .Select(c => (IChannelSubLoop)new Models.ChannelSubLoop
                    {
                        ZoneLoopID = c.ZoneLoopID,
                        ChannelID = c.ChannelID,
                        ChannelOrder = c.ChannelOrder,
                        ChannelDuration = c.ChannelDurationS * 1000
                    }).ToList();
                // Maps each channel order to its duration, and the first sub-loop wins when an
                // order repeats. With orders 1 at 15000 ms and 2 at 30000 ms, a spot with
                // ChannelOrder 2 gets 30000, and one with order 3 gets 0.
                var channelDurations = channelSubLoops.GroupBy(c => c.ChannelOrder).ToDictionary(g => g.Key, g => g.First().ChannelDuration);

                // Spots follow PlayOrder. Each spot's bundle lists its designs by BundleOrder, and
                // these are the same design objects as in the caller's list.
                var spots = dalc.Query(ZoneLoopSpotDataObject.SelectSqlByLoop,
                    new List<IDbDataParameter> { dalc.CreateInParameter("@ZoneLoopID", DbType.Guid, zl.ZoneLoopID) }, ZoneLoopSpotDataObject.Read)
                    .OrderBy(s => s.PlayOrder)
                    .Select(s => (IZoneLoopSpot)new ZoneLoopSpot(bundles[s.BundleID].OrderBy(d => d.BundleOrder).ToList())
                    {
                        // Start and End are converted to local time, the time that
                        // GetActiveZoneLoop, GetNextLoops and GenerateLoop compare against.
                        // SeparationCategoryIDs is parsed from its stored text into a list.
                        ZoneLoopSpotID = s.ZoneLoopSpotID,
                        ZoneLoopID = s.ZoneLoopID,
                        BookingID = s.BookingID,
                        BundleID = s.BundleID,
                        LengthS = s.LengthS,
                        Start = s.Start.ToDateTime().ToLocalTime(),
                        End = s.End.ToDateTime().ToLocalTime(),
                        Order = s.PlayOrder,
                        Saturation = s.Saturation,
                        FollowedByBookingID = s.FollowedByBookingID,
                        ChannelOrder = s.ChannelOrder,
                        ChannelDuration = channelDurations.ContainsKey(s.ChannelOrder) ? channelDurations[s.ChannelOrder] : 0,
                        IsBumpableByProgrammatic = s.IsBumpableByProgrammatic,
                        SeparationCategoryIDs = ParseGuids(s.SeparationCategoryIDs)
                    }).ToList();

                // The loop's own Start and End are converted to local time in the same way as its
                // spots.
                return (IZoneLoop)new ZoneLoop
                {
                    ZoneLoopID = zl.ZoneLoopID,
                    ZoneID = zl.ZoneID,
                    Start = zl.Start.ToDateTime().ToLocalTime(),
                    End = zl.End.ToDateTime().ToLocalTime(),
                    LengthS = zl.LengthS,
                    FixedSpots = zl.FixedSpots,
                    Overbookable = zl.Overbookable,
                    MinSpotLength = zl.MinSpotLength,
                    MaxSpotLength = zl.MaxSpotLength,
                    EnableAdServing = zl.EnableAdServing,
                    UseProgrammaticForUnsoldTime = zl.UseProgrammaticForUnsoldTime,
                    ReservedProgrammaticContentDurationInSeconds = zl.ReservedProgrammaticContentDurationInSeconds,
                    BookedContentBonusPlaysMaxPercentage = zl.BookedContentBonusPlaysMaxPercentage,
                    BookedContentBonusPlaysMaxRepetition = zl.BookedContentBonusPlaysMaxRepetition,
                    ChannelSubLoops = channelSubLoops,
                    ZoneLoopSpots = spots
                };
            }).ToList();
        }

        /// <summary>
        /// The comma-delimited separation category IDs of a spot; blanks and malformed IDs are skipped.
        /// </summary>
        private static List<Guid> ParseGuids(string ids)
        {
            var result = new List<Guid>();
            // A null string gives an empty list. Both ',' and ';' split the string, and empty
            // pieces are dropped. For example, "A ,x;;B" with A and B valid GUIDs gives [A, B]:
            // the entry x fails TryParse and is skipped.
            foreach (var id in (ids ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Guid guid;
                // Trim lets a GUID with spaces around it still parse.
                if (Guid.TryParse(id.Trim(), out guid))
                    result.Add(guid);
            }
            return result;
        }

        /// <summary>
        /// Copies only the loop-level settings and a new list of the channel sub-loops. The spots
        /// start empty, and GenerateLoop fills them afterwards.
        /// </summary>
        private static Loop ToLoop(IZoneLoop zoneLoop)
        {
            return new Loop
            {
                Start = zoneLoop.Start,
                End = zoneLoop.End,
                LengthS = zoneLoop.LengthS,
                FixedSpots = zoneLoop.FixedSpots,
                Overbookable = zoneLoop.Overbookable,
                MinSpotLength = zoneLoop.MinSpotLength,
                MaxSpotLength = zoneLoop.MaxSpotLength,
                EnableAdServing = zoneLoop.EnableAdServing,
                UseProgrammaticForUnsoldTime = zoneLoop.UseProgrammaticForUnsoldTime,
                ReservedProgrammaticContentDurationInSeconds = zoneLoop.ReservedProgrammaticContentDurationInSeconds,
                BookedContentBonusPlaysMaxPercentage = zoneLoop.BookedContentBonusPlaysMaxPercentage,
                BookedContentBonusPlaysMaxRepetition = zoneLoop.BookedContentBonusPlaysMaxRepetition,
                ChannelSubLoops = zoneLoop.ChannelSubLoops.ToList(),
                Spots = new List<ISpot>()
            };
        }

        /// <summary>
        /// The zone loop (day part) running at the given local time, without spots; null when none.
        /// </summary>
        public ILoop GetActiveZoneLoop(Guid zoneID, DateTime time)
        {
            using (var dalc = ServiceManager.DatabaseService.CreateDalc())
            {
                // No designs are loaded, because only the loop's settings are returned. Start is
                // inclusive and End is exclusive. With loops from 06:00 to 12:00 and from 12:00 to
                // 18:00, a time of 12:00 picks the second one. If loops overlap, the earliest
                // Start wins.
                var zoneLoop = LoadZoneLoops(dalc, zoneID, new List<IDesign>()).FirstOrDefault(zl => zl.Start <= time && zl.End > time);
                return zoneLoop == null ? null : ToLoop(zoneLoop);
            }
        }

        /// <summary>
        /// The zone loops overlapping [startDateTime, endDateTime) and the designs their spots use.
        /// </summary>
        public Tuple<IList<IZoneLoop>, IList<IDesign>> GetNextLoops(Guid zoneID, Size zoneSize, DateTime startDateTime, DateTime endDateTime)
        {
            // Designs are fetched before the connection is opened, and their size-based choice
            // decides which designs end up in the spot bundles.
            var designs = GetDesigns(zoneSize);
            using (var dalc = ServiceManager.DatabaseService.CreateDalc())
            {
                // A loop is kept when it overlaps the window at all. A loop from 10:00 to 11:00 is
                // dropped for a window from 11:00 to 12:00, because its End is not after the
                // window's start.
                IList<IZoneLoop> zoneLoops = LoadZoneLoops(dalc, zoneID, designs).Where(zl => zl.Start < endDateTime && zl.End > startDateTime).ToList();
                // The bundles hold the same design instances that came from the lookup. A design
                // used by several spots or loops is therefore listed once.
                IList<IDesign> usedDesigns = zoneLoops.SelectMany(zl => zl.ZoneLoopSpots).SelectMany(s => s.Bundle).Distinct().ToList();
                return Tuple.Create(zoneLoops, usedDesigns);
            }
        }

        #endregion

        #region Loop generation

        /// <summary>
        /// Generates the next loop of the zone's active zone loop with the LoopGenerator. Clock-synced
        /// zones get a fresh generator in deterministic mode, aligned to the loop iteration, so every
        /// player of the zone builds the same loop; other zones keep one generator across loops.
        /// With no active zone loop the loop has no spots.
        /// </summary>
        public ILoop GenerateLoop(Guid zoneID, Size zoneSize, DateTime time, bool isSlaveZone, bool forceUnrollLoop, int? loopIterationNumber, bool isClockSyncEnabled)
        {
            var designs = GetDesigns(zoneSize);
            IZoneLoop zoneLoop;
            List<global::Player.Core.Services.EmergencyMessage.Models.EmergencyMessage> emergencyMessages;
            List<global::Player.Core.Services.TakeOverMessage.Models.TakeOverMessage> takeOverMessages;
            using (var dalc = ServiceManager.DatabaseService.CreateDalc())
            {
                // The zone loop, emergency messages and take-overs are read on one connection, and
                // the messages are filtered by the same zone size as the designs.
                zoneLoop = LoadZoneLoops(dalc, zoneID, designs).FirstOrDefault(zl => zl.Start <= time && zl.End > time);
                emergencyMessages = EmergencyMessageManager.Load(dalc, zoneID, zoneSize).ToList();
                takeOverMessages = TakeOverMessageManager.Load(dalc, zoneID, zoneSize).ToList();
            }

            if (zoneLoop == null)
            {
                _logger.WarnFormat("No zone loop active at {0} for zone {1}", time, zoneID);
                // The empty loop starts and ends at the requested time, with empty spot and
                // channel lists rather than nulls.
                return new Loop { Start = time, End = time, Spots = new List<ISpot>(), ChannelSubLoops = new List<IChannelSubLoop>() };
            }

            // Milliseconds to take off spot durations, read from configuration, with 0 as the
            // default.
            var spotDurationReduction = ServiceManager.ConfigurationService.GetIntValue("TorroRen.Playlist", "PlaylistService.SpotDurationReductionMs", 0);
            // Both factories receive the same reduction and messages. Only the clock-sync flag
            // decides which one builds the spots.
            Elnero.Playback.LoopGenerator.Interfaces.ISpotFactory spotFactory = isClockSyncEnabled
                ? (Elnero.Playback.LoopGenerator.Interfaces.ISpotFactory)new ClockSyncSpotFactory(spotDurationReduction, emergencyMessages, takeOverMessages)
                : new SpotFactory(spotDurationReduction, emergencyMessages, takeOverMessages);

            // Caches the converted designs so that one IDesign maps to one generator design across
            // spots, fillers, fallback, emergencies and take-overs. The generator then sees one
            // shared object for a design wherever it appears.
            var loopDesigns = new Dictionary<IDesign, LG.Design>();
            Func<IDesign, LG.Design> toLoopDesign = d =>
            {
                LG.Design loopDesign;
                if (!loopDesigns.TryGetValue(d, out loopDesign))
                {
                    loopDesign = ToLoopDesign(d, d.BundleID);
                    loopDesigns.Add(d, loopDesign);
                }
                return loopDesign;
            };

            // Looks up the channel by order, and the first sub-loop wins when an order repeats, as
            // in LoadZoneLoops.
            var channels = zoneLoop.ChannelSubLoops.GroupBy(c => c.ChannelOrder).ToDictionary(g => g.Key, g => g.First());
            // Copies the zone loop's settings into the generator's loop. Channel durations are
            // turned from milliseconds into whole seconds by integer division, so 15500 ms becomes
            // 15.
            var baseLoop = new LG.Loop
            {
                Start = zoneLoop.Start,
                End = zoneLoop.End,
                LengthS = zoneLoop.LengthS,
                FixedSpots = zoneLoop.FixedSpots,
                MinSpotLength = zoneLoop.MinSpotLength,
                UseProgrammaticForUnsoldTime = zoneLoop.UseProgrammaticForUnsoldTime,
                ReservedProgrammaticContentDurationInSeconds = zoneLoop.ReservedProgrammaticContentDurationInSeconds,
                BookedContentBonusPlaysMaxPercentage = zoneLoop.BookedContentBonusPlaysMaxPercentage,
                BookedContentBonusPlaysMaxRepetition = zoneLoop.BookedContentBonusPlaysMaxRepetition,
                ChannelSubLoops = zoneLoop.ChannelSubLoops.Select(c => new LG.ChannelSubLoop(c.ChannelDuration / 1000, c.ChannelOrder, c.ChannelID)).ToList(),
                Spots = zoneLoop.ZoneLoopSpots.Select(s =>
                {
                    IChannelSubLoop channel;
                    // When no sub-loop has the spot's channel order, channel stays null. The spot
                    // then gets a null ChannelID and a channel duration of 0.
                    channels.TryGetValue(s.ChannelOrder, out channel);
                    return spotFactory.Create(s.LengthS, s.Bundle.Select(toLoopDesign).ToList(), s.BookingID, s.Saturation, s.FollowedByBookingID,
                        channel?.ChannelID, s.ChannelOrder, channel == null ? 0 : channel.ChannelDuration / 1000, s.IsBumpableByProgrammatic,
                        (s.SeparationCategoryIDs ?? new List<Guid>()).ToList());
                }).ToList()
            };

            // Bundles booked in this zone loop are excluded from fillers, so booked content is not
            // also played as filler.
            var bookedBundles = new HashSet<Guid>(zoneLoop.ZoneLoopSpots.Select(s => s.BundleID));
            // Fillers are non-fallback designs of the Filler content type. A filler without a
            // bundle is labelled with the generator's FillerBundleID and bypasses the cache, so
            // each call builds a new object for it. The others share the cached conversion.
            var fillerDesigns = designs.Where(d => d.ContentTypeID == ContentType.Filler && !d.IsFallback && !bookedBundles.Contains(d.BundleID))
                .Select(d => d.BundleID == Guid.Empty ? ToLoopDesign(d, Elnero.Playback.LoopGenerator.LoopGenerator.FillerBundleID) : toLoopDesign(d))
                .ToList();
            // Every design flagged as fallback goes into one bundle, whatever its content type.
            var fallbackBundle = designs.Where(d => d.IsFallback).Select(toLoopDesign).ToList();

            // Emergency messages are copied field by field into the generator's model, and their
            // designs go through the same cache as the spots.
            var emergencies = emergencyMessages.Select(em => new LG.EmergencyMessage
            {
                EmergencyId = em.EmergencyMessageID,
                IsOverridingLoop = em.OverrideLoop,
                OverrideLoopStartDateTimeUTC = em.OverrideLoopStartUTC,
                OverrideLoopEndDateTimeUTC = em.OverrideLoopEndUTC,
                IsAppendingLoop = em.AppendLoop,
                AppendLoopStartDateTimeUTC = em.AppendLoopStartUTC,
                AppendLoopEndDateTimeUTC = em.AppendLoopEndUTC,
                SpotLength = em.SpotLength,
                Saturation = em.Saturation,
                Designs = em.Designs.Select(toLoopDesign).ToList()
            }).ToList();
            var takeOvers = takeOverMessages.Select(to => new LG.TakeOverMessage
            {
                TakeOverID = to.TakeOverMessageID,
                IsOverrideLoop = to.IsOverrideLoop,
                StartUTC = to.StartUTC,
                EndUTC = to.EndUTC,
                SpotLength = to.SpotLength,
                Designs = to.Designs.Select(toLoopDesign).ToList()
            }).ToList();

            // Clock-synced zones get a new generator on every call. Other zones reuse the
            // generator kept for their zone.
            var generator = GetLoopGenerator(zoneID, isClockSyncEnabled);
            if (isClockSyncEnabled)
            {
                generator.EnableDeterministicMode();
                // Each distinct bundle is aligned once, from the first spot that carries it, using
                // that spot's design count and saturation. Spots with empty bundles are skipped,
                // since First() would throw on them. A missing iteration number aligns to 0.
                foreach (var spot in baseLoop.Spots.Where(s => s.Bundle.Any()).GroupBy(s => s.Bundle.First().BundleID).Select(g => g.First()))
                {
                    generator.AlignDesignSelectorForBundle(spot.Bundle.First().BundleID, spot.Bundle.Count(), spot.Saturation, loopIterationNumber ?? 0);
                }
            }
            if (forceUnrollLoop)
            {
                // Set on the generator before the call, so that undersaturated spots play in this
                // generation.
                generator.ForceAllUndersaturatedSpotsToPlay();
            }

            // The generator receives the local time, the slave flag, the base loop, the messages,
            // the fillers, the fallback bundle and the factory, and it returns the spots it chose.
            var generatedSpots = generator.GenerateLoop(time, isSlaveZone, baseLoop, emergencies, takeOvers, fillerDesigns, fallbackBundle, spotFactory);

            // The returned loop has the zone loop's settings, and its spots are replaced below.
            var loop = ToLoop(zoneLoop);
            // Each generated spot must carry a Spot from the factory as OriginalSpot, or the cast
            // below throws. Each design must carry the IDesign it was built from.
            loop.Spots = generatedSpots.Select(s =>
            {
                // The generator may have narrowed the bundle (valid designs, selected design): the
                // spot handed on plays what the generator chose.
                var spot = (Spot)s.OriginalSpot;
                spot.UpdateBundleDesigns(s.Bundle.Select(d => (IDesign)d.OriginalDesign).ToList());
                // Each spot points back to the loop returned here, not to the zone loop.
                spot.Loop = loop;
                return (ISpot)spot;
            }).ToList();
            return loop;
        }

        private Elnero.Playback.LoopGenerator.LoopGenerator GetLoopGenerator(Guid zoneID, bool isClockSyncEnabled)
        {
            // The percentage is a whole number from configuration and is divided by 100 as a
            // decimal, so 25 becomes 0.25m. A cached generator keeps the value it was created
            // with, even if the setting changes later.
            var percentage = ServiceManager.ConfigurationService.GetIntValue("TorroRen.Playlist", "PlaylistService.PriorityFillersPercentage", 0);
            Func<Elnero.Playback.LoopGenerator.LoopGenerator> create = () =>
                new Elnero.Playback.LoopGenerator.LoopGenerator(percentage / 100m, new Logger(_logger));

            // Clock-synced generators are never stored, so no earlier loop's state can make
            // players of the zone diverge.
            if (isClockSyncEnabled)
                return create();

            lock (_loopGeneratorsMutex)
            {
                Elnero.Playback.LoopGenerator.LoopGenerator generator;
                if (!_loopGenerators.TryGetValue(zoneID, out generator))
                {
                    generator = create();
                    _loopGenerators.Add(zoneID, generator);
                }
                return generator;
            }
        }

        /// <summary>
        /// The bundle ID is passed in separately, so fillers without a bundle can be relabelled.
        /// OriginalDesign keeps the source IDesign, which GenerateLoop uses to map the generator's
        /// choice back. Content categories, schedule items and conditions are copied into new
        /// lists.
        /// </summary>
        private static LG.Design ToLoopDesign(IDesign d, Guid bundleID)
        {
            return new LG.Design
            {
                DesignID = d.DesignID,
                BundleID = bundleID,
                DurationMs = d.DurationMs,
                ValidFromUtc = d.ValidFromUtc,
                ValidUntilUtc = d.ValidUntilUtc,
                IsAvailable = d.IsAvailable,
                DoNotPlay = d.DoNotPlay,
                IsPriority = d.IsPriority,
                ContentTypeID = d.ContentTypeID,
                OriginalDesign = d,
                DesignContentCategories = d.DesignContentCategories.Select(c => c.ContentCategoryID).ToList(),
                DesignScheduleItems = d.DesignScheduleItems.Select(i => new LG.DesignScheduleItem
                {
                    DesignScheduleItemID = i.DesignScheduleItemID,
                    DesignID = i.DesignID,
                    StartTimeInSeconds = i.StartTimeInSeconds,
                    DurationInMinutes = i.DurationInMinutes,
                    DayOfTheWeek = i.DayOfTheWeek
                }).ToList(),
                DesignConditions = d.DesignConditions.Select(c => new LG.DesignCondition
                {
                    DesignConditionID = c.DesignConditionID,
                    DesignID = c.DesignID,
                    Link = c.Link,
                    Properties = c.Properties,
                    DesignConditionOperatorID = c.DesignConditionOperatorID,
                    Value = c.Value,
                    DynamicContentTypeID = c.DynamicContentTypeID,
                    IsLogicalOperatorAnd = c.IsLogicalOperatorAnd
                }).ToList()
            };
        }

        #endregion
    }
}
