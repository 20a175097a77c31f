/*
 * Reads playlist designs and their related rows from the local database, and stores programmatic
 * design records, opening a short-lived dalc from ServiceManager.DatabaseService for each call.
 * Design loading reads events, content categories, conditions, dynamic content and schedule items
 * once per call, gives each design the rows whose DesignID matches, orders designs by BundleOrder
 * and drops those whose aspect ratio does not fit the requested zone. GetDesigns and
 * LoadDesignsByBundle differ only in the predicate they pass to PopulateDesigns. Saving
 * programmatic designs is serialized by _programmaticMutex and ends in a commit, or in a rollback
 * and rethrow on failure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Data;
using System.Linq;
using System.Reflection;
using Elnero.Playback.Client.Shared.DataAccess;
using Elnero.Playback.Client.Shared.Enumerations;
using Elnero.Playback.Client.Shared.EventLog;
using Elnero.Playback.Shared.Exceptions;
using Elnero.Playback.Client.Shared.Logging;
using Elnero.Playback.LoopGenerator.Interfaces;
using Elnero.Playback.LoopGenerator.Models;
using Elnero.Playback.Client.Shared.ForwardAndStore;
using TorroRen.Library;
using TorroRen.Playlist.Interfaces;
using TorroRen.Playlist.Models;
using TorroRen.ServiceStack;
using Player.Core.Services.DesignCondition;
using Player.Core.Services.DesignScheduleItem;
using Player.Core.Services.DynamicContent;
using ServiceManager = TorroRen.ServiceStack.ServiceManager;
using Elnero.Playback.Client.Shared.ForwardAndStore.Models;
using Elnero.Playback.Client.Shared.Communication;
using Elnero.Playback.Shared.Helpers;
using Newtonsoft.Json;
using Elnero.Playback.LoopGenerator.Enumerations;
using Design = TorroRen.Playlist.Models.Design;
using ILogger = Elnero.Playback.Client.Shared.Logging.ILogger;

namespace TorroRen.Playlist
{
  public partial class PlaylistManager : IDisposable, IPlaylistManager
  {

  private static readonly ILogger _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
  protected static readonly Guid PlaylistManagerEventSourceID = new Guid("74ECF1A1-A7B9-4AD6-A963-E61D6F59E910");

  #region Programmatic Designs

  public void SaveProgrammaticDesigns(IList<IProgrammaticDesign> designs)
  {
    // Holding the lock for the whole save keeps two saves from interleaving their update and prune
    // steps on separate dalcs.
    lock (_programmaticMutex)
    {
      using (var dalc = ServiceManager.DatabaseService.CreateDalc())
      {
        IDbTransaction transaction = null;
        try
        {
          transaction = dalc.StartTransaction();
          // An empty list skips the update, but old rows are still pruned and the transaction is
          // still committed.
          if (designs.Any())
          {
            // Each design becomes one data object, with Extensions stored as a JSON string
            // produced by Json.NET, and the dalc applies UpdateSql to each object through the
            // given parameter generator and filler.
            dalc.Update(transaction, ProgrammaticDesignDataObject.UpdateSql, designs.Select(d => new ProgrammaticDesignDataObject
            {
              MediaUrl = d.MediaUrl,
              FileUrn = d.FileUrn,
              AdServerHostName = d.AdServerHostName,
              LastUpdate = d.LastUpdate,
              IsVpaid = d.IsVpaid,
              Extensions = JsonConvert.SerializeObject(d.Extensions)
            }), ProgrammaticDesignDataObject.GenerateParameters, ProgrammaticDesignDataObject.FillParameters);
          }
          // remove entries older than 7 days
          var olderThan = DateTime.Now.Date.AddDays(-7);
          // The cutoff is local midnight seven days before today, written as yyyy-MM-dd, so any
          // row whose LastUpdate falls on an earlier day is deleted.
          dalc.Execute($"delete from CoreProgrammaticDesigns where LastUpdate < '{olderThan:yyyy-MM-dd}'");
          dalc.CommitTransaction(transaction);
        }
        catch
        {
          // Any failure in update, prune or commit rolls back, and the bare throw passes the
          // original exception on to the caller.
          dalc.RollbackTransaction(transaction);
          throw;
        }
      }
    }
  }

  #endregion
  #region PlaylistManagerEvents

  public int GetLongestDesignDurationMs()
  {
    using (var dalc = ServiceManager.DatabaseService.CreateDalc())
    {
      // Zone loop spots store their length in seconds, so it is multiplied by 1000 to compare with
      // design durations in milliseconds.
      var zoneSpotsLength = dalc.Query<int>("select max(LengthS * 1000) from CoreZoneLoopSpots");
      var designsDuration = dalc.Query<int>("select max(DurationMs) from CoreDesigns");
      // For example, a longest spot of 30 s gives 30000 and a longest design of 45000 ms, so 45000
      // is returned.
      return Math.Max(zoneSpotsLength, designsDuration);
    }
  }

  #endregion

  #region Dispose

  /// <summary>
  /// Calls Dispose(true) and then removes the instance from the finalizer queue.
  /// </summary>
  public void Dispose()
  {
    this.Dispose(true);
    GC.SuppressFinalize(this);
  }

  /// <summary>
  /// Only sets the _disposed flag; a second call returns at once, and disposing is not read.
  /// </summary>
  public void Dispose(bool disposing)
  {
    if (_disposed)
      return;

    _disposed = true;
  }

  #endregion

  #region Load

  /// <summary>
  /// Passes an always-true predicate, so only the zone aspect-ratio filter in PopulateDesigns can
  /// remove designs.
  /// </summary>
  public IList<IDesign> GetDesigns(Size zoneSize)
  {
    return PopulateDesigns(x => true, zoneSize);
  }

  internal static Func<IDalc, Guid, Size, IEnumerable<IDesign>> LoadDesignsByBundle = (dalc, bundleId, zoneSize) =>
  {
    return PopulateDesigns(x => x.BundleID == bundleId, zoneSize);
  };

  /// <summary>
  /// The predicate is applied to raw data objects before mapping, and zoneSize drives the final
  /// aspect-ratio filter.
  /// </summary>
  protected static Func<Func<DesignDataObject, bool>, Size, List<IDesign>> PopulateDesigns = (predicate, zoneSize) =>
  {
    using (var dalc = ServiceManager.DatabaseService.CreateDalc())
    {
      // Every related table is read in full once, then matched to each design in memory by
      // DesignID rather than queried per design.
      var designEvents = LoadDesignEvents(dalc);
      var designContentCategories = LoadDesignContentCategories(dalc);
      var designConditions = DesignConditionManager.Load(dalc);
      var dynamicContent = DynamicContentManager.Load(dalc);
      var designScheduleItems = DesignScheduleItemManager.Load(dalc);

      // IsFallback is true when the design belongs to LibraryService.FallbackBundleID, and a null
      // or empty ContentTypeID falls back to ContentType.Advertising. A design is kept when
      // zoneSize is Size.Empty, when it does not require its aspect ratio, or when
      // FitZoneAspectRatio accepts it.
      var designs = dalc.Query(DesignDataObject.SelectSql, DesignDataObject.Read)
        .Where(predicate).OrderBy(x => x.BundleOrder)
        .Select<DesignDataObject, IDesign>(ddo => new Design
        {
          DesignID = ddo.DesignID,
          BundleID = ddo.BundleID,
          BundleOrder = ddo.BundleOrder,
          URN = ddo.URN,
          DurationMs = ddo.DurationMs,
          Checksum = ddo.Checksum,
          PlayToEnd = ddo.PlayToEnd,
          IsFallback = ddo.BundleID == LibraryService.FallbackBundleID,
          Volume = ddo.Volume,
          Stretch = (Elnero.Playback.Client.Shared.Enumerations.Stretch)ddo.Stretch,
          Width = ddo.Width,
          Height = ddo.Height,
          TriggeredByBundleID = ddo.TriggeredByBundleID,
          EnableExternalAdditionalFiles = ddo.EnableExternalAdditionalFiles,
          ExternalAdditionalFilesFolderName = ddo.ExternalAdditionalFilesFolderName,
          ExternalAdditionalFilesFTPServer = ddo.ExternalAdditionalFilesFTPServer,
          ExternalAdditionalFilesFTPUsername = ddo.ExternalAdditionalFilesFTPUsername,
          ExternalAdditionalFilesFTPPassword = ddo.ExternalAdditionalFilesFTPPassword,
          ExternalAdditionalFilesFTPDirectory = ddo.ExternalAdditionalFilesFTPDirectory,
          PlayExternalFileAsDesign = ddo.PlayExternalFileAsDesign,
          ExternalAdditionalFilesExpirationDelayInMin = ddo.ExternalAdditionalFilesExpirationDelayInMin,
          ExternalAdditionalFilesRefreshRateInMin = ddo.ExternalAdditionalFilesRefreshRateInMin,
          ExternalAdditionalFileAsDesignNamePattern = ddo.ExternalAdditionalFileAsDesignNamePattern,
          ExternalAdditionalFilesProtocol = EnumHelper.Parse<Protocol>(ddo.ExternalAdditionalFilesProtocol, true, Protocol.Ftp),
          MediaType = (TorroRen.Library.MediaType)ddo.MediaType,
          DisableTransitions = ddo.DisableTransitions,
          ValidFromUtc = ddo.ValidFromUtc,
          ValidUntilUtc = ddo.ValidUntilUtc,
          Saturation = ddo.Saturation,
          IsPriority = ddo.IsPriority,
          DesignGroup = ddo.DesignGroup,
          DoNotPlay = ddo.DoNotPlay,
          ContentTypeID = ddo.ContentTypeID.HasValue && ddo.ContentTypeID.Value != Guid.Empty ? ddo.ContentTypeID.Value : ContentType.Advertising,
          ProgrammaticModeID = ddo.ProgrammaticModeID,
          ProgrammaticUrl = ddo.ProgrammaticUrl,
          SkipSpotIfEmptyVast = ddo.SkipSpotIfEmptyVast,
          DesignEvents = designEvents.Where(x => x.DesignID == ddo.DesignID).ToList(),
          DesignContentCategories = designContentCategories.Where(x => x.DesignID == ddo.DesignID).ToList(),
          DesignConditions = designConditions.Where(x => x.DesignID == ddo.DesignID).ToList(),
          DynamicContent = dynamicContent.Where(x => x.DesignID == ddo.DesignID).ToList(),
          DesignScheduleItems = designScheduleItems.Where(x => x.DesignID == ddo.DesignID).ToList(),
          ForceFullScreen = ddo.ForceFullScreen,
          Attributes = ddo.Attributes,
          MustRespectAspectRatio = ddo.MustRespectAspectRatio
        })
        .Where(x => zoneSize == Size.Empty || !x.MustRespectAspectRatio || FitZoneAspectRatio(x, zoneSize));
      // Where and Select are deferred LINQ operators, so ToList runs the whole chain here, while
      // the dalc is still open.
      return designs.ToList();
    }
  };

  /// <summary>
  /// Uses the same SelectSql as PopulateDesigns, so it lists every stored design, with no validity,
  /// zone or aspect-ratio filtering. Forward-and-store file IDs are appended without
  /// de-duplication, so an ID present in both lists appears twice.
  /// </summary>
  public IList<Guid> GetDesignsIDs()
  {
    using (var dalc = ServiceManager.DatabaseService.CreateDalc())
    {
      var designs = dalc.Query(DesignDataObject.SelectSql, DesignDataObject.Read)
        .Select(ddo => ddo.DesignID).ToList();

      // IDs from the forward-and-store repository are appended after the design IDs.
      designs.AddRange(_forwardAndStoreRepository.GetForwardAndStoreFiles().Select(x => x.FileID).ToList());

      return designs;
    }
  }

  /// <summary>
  /// Returns lightweight designs that carry only the ID and the external-file settings, with the
  /// protocol parsed from its stored string and Protocol.Ftp given as the default.
  /// </summary>
  public IList<IDesign> GetDesignsWithForwardAndStore()
  {
    using (var dalc = ServiceManager.DatabaseService.CreateDalc())
    {
      var designs = dalc.Query(DesignWithExternalFilesDataObject.SelectSql, DesignWithExternalFilesDataObject.Read)
        .Select(d => new Design
        {
          DesignID = d.DesignID,
          EnableExternalAdditionalFiles = d.EnableExternalAdditionalFiles,
          PlayExternalFileAsDesign = d.PlayExternalFileAsDesign,
          ExternalAdditionalFilesFolderName = d.ExternalAdditionalFilesFolderName,
          ExternalAdditionalFilesFTPServer = d.ExternalAdditionalFilesFTPServer,
          ExternalAdditionalFilesFTPUsername = d.ExternalAdditionalFilesFTPUsername,
          ExternalAdditionalFilesFTPPassword = d.ExternalAdditionalFilesFTPPassword,
          ExternalAdditionalFilesFTPDirectory = d.ExternalAdditionalFilesFTPDirectory,
          ExternalAdditionalFilesExpirationDelayInMin = d.ExternalAdditionalFilesExpirationDelayInMin,
          ExternalAdditionalFilesRefreshRateInMin = d.ExternalAdditionalFilesRefreshRateInMin,
          ExternalAdditionalFileAsDesignNamePattern = d.ExternalAdditionalFileAsDesignNamePattern,
          ExternalAdditionalFilesProtocol = EnumHelper.Parse<Protocol>(d.ExternalAdditionalFilesProtocol, true, Protocol.Ftp)
        }).Cast<IDesign>().ToList();

      return designs;
    }
  }

  /// <summary>
  /// The trigger code string is converted to an ExecutionProgress value, and the other fields are
  /// copied unchanged.
  /// </summary>
  protected static Func<IDalc, IEnumerable<IDesignEvent>> LoadDesignEvents = dalc =>
  {
    return dalc.Query(DesignEventDataObject.SelectSql, DesignEventDataObject.Read).Select(dc =>
    (IDesignEvent)new DesignEvent
    {
      DesignEventID = dc.DesignEventID,
      DesignID = dc.DesignID,
      ExecutionProgress = TransformTriggerCode(dc.TriggerCode),
      ActionCode = dc.ActionCode,
      Params = dc.Params
    });
  };

  /// <summary>
  /// Matching is exact and case-sensitive: only DesignStartPlaying and DesignEndPlaying map to
  /// their own values, and any other string, including null, gives ExecutionProgress.None.
  /// </summary>
  private static ExecutionProgress TransformTriggerCode(string triggerCode)
  {
    switch (triggerCode)
    {
      case "DesignStartPlaying":
        return ExecutionProgress.DesignStartPlaying;

      case "DesignEndPlaying":
        return ExecutionProgress.DesignEndPlaying;

      default:
        return ExecutionProgress.None;
    }
  }

  /// <summary>
  /// Wraps each stored row as an IDesignContentCategory linking a design to a content category, so
  /// PopulateDesigns can group the rows by DesignID.
  /// </summary>
  protected static Func<IDalc, IEnumerable<IDesignContentCategory>> LoadDesignContentCategories = dalc =>
  {
    return dalc.Query(DesignContentCategoryDataObject.SelectSql, DesignContentCategoryDataObject.Read).Select(dc =>
    (IDesignContentCategory)new DesignContentCategory
    {
      DesignContentCategoryID = dc.DesignContentCategoryID,
      DesignID = dc.DesignID,
      ContentCategoryID = dc.ContentCategoryID
    });
  };
  #endregion

}
}
