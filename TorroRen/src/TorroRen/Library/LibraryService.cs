using Agatha.Common;
using Elnero.Playback.Client.Shared;
using Elnero.Playback.Client.Shared.Logging;
using Elnero.Playback.Client.Shared.Addins;
using TorroRen.Environment;
using TorroRen.ServiceStack;
using System;
using System.Collections.Generic;
using System.Linq;
using TorroRen.Common;
using Hyena;
using Paths = TorroRen.Environment.Paths;

namespace TorroRen.Library
{
  public class LibraryService : IService, IInitialiseService, IRequestResponseService, IDisposable
  {
    private ILibaryManager _libraryManager;

    public static readonly Guid DefaultFileID = new Guid("1941ee9d-aec7-469c-a438-d5abb25db769");
    public static readonly Guid BlankFileID = new Guid("01def071-a01b-47d0-87d0-f4e1cf93fd1d");
    public static readonly Guid UnsynchronizedBundleID = new Guid("a71f63a3-712f-46ad-bac3-aeefb5c6a571");
    public static readonly Guid InterruptBundleID = new Guid("0a063e83-b4c6-4183-bce5-691fe0d73e37");
    public static readonly Guid FallbackBundleID = new Guid("a1acfc7b-04ba-4a8d-a0b9-d571009d1ca7");

    /// <summary>
    /// Whether the library holds a default file
    /// </summary>
    public bool HasDefaultFile
    {
      get { return _libraryManager.HasDefaultFile; }
    }

    /// <summary>
    /// URN for the default file
    /// </summary>
    public string DefaultFileURN
    {
      get { return _libraryManager.DefaultFileURN; }
    }

    string IService.ServiceName
    {
      get { return "TorroRen.Library.LibraryService"; }
    }

    #region Initialise

    public void Initialise()
    {
      // Every other member goes through _libraryManager, so Initialise must run before any of
      // them.
      _libraryManager = ExtensionLoader.LoadExtension<ILibaryManager>(
        "/TorroRen/Library/LibraryManager", typeof (LibraryManager), new object[0]);
      _libraryManager.Initialise();
    }

    #endregion

    #region Communication

    internal Action<long> OnPlayLogUploaded;

    Request IRequestResponseService.GetRequest()
    {
      // Load all of the play logs
      IEnumerable<IPlayLog> allLogs = _libraryManager.LoadPlayLogs().ToList().Select(pl => pl);

      // The limit falls back to 10240 bytes when no value is configured. A non-numeric setting
      // makes Convert.ToInt32 throw.
      int maxPopUploadSizeBytes = Convert.ToInt32(ServiceStack.ServiceManager.ConfigurationService.GetValue(
        "TorroRen.Library", "LibraryService.MaxPlayLogUploadB", "10240"));

      var groups = new Dictionary<Tuple<Guid, Guid?, Guid?>, int>();

      // Oldest plays are taken first, and TakeWhile stops at the first log that would reach the
      // limit. The lambda changes groups, so fewerLogs must be enumerated only once; a second pass
      // would keep counting into the same dictionary.
      IEnumerable<IPlayLog> fewerLogs = allLogs.OrderBy(x => x.Played).TakeWhile(x =>
      {
        Tuple<Guid, Guid?, Guid?> tuple =
          new Tuple<Guid, Guid?, Guid?>(x.DesignID, x.BookingID, x.ZoneID);
        if (groups.ContainsKey(tuple))
        {
          groups[tuple]++;
        }
        else
        {
          groups.Add(tuple, 1);
        }

        // Estimated upload size counts 48 bytes per distinct design/booking/zone key (three
        // 16-byte Guids) plus 8 bytes per play time. With the default 10240 and a single key, 48 +
        // 8 × 1274 = 10240 is not below the limit, so at most 1273 plays are taken.
        return (groups.Count()*(16 + (16 + 16))) + (groups.Values.Sum()*8) < maxPopUploadSizeBytes;
      });

      /* Cut down the bits submitted:
       * Send Play Times as a list of long
       * Aggregate entries with same Design, Booking, Zone and TakeOver IDs into one PlayLog
       */
      List<Common.PlayLog> reducedLogs =
        fewerLogs.OrderBy(pl => pl.Played).GroupBy(pl => new {pl.DesignID, pl.BookingID, pl.ZoneID, pl.TakeOverID})
          .Select(pl => new Common.PlayLog
          {
            DesignID = pl.Key.DesignID,
            BookingID = pl.Key.BookingID,
            Played =
              pl.Select(x => DateTimeUtil.ToTimeT(x.Played)).ToList(),
            ZoneID = pl.Key.ZoneID,
            TakeOverID =
            pl.Key.TakeOverID
          }).ToList();

      return new LibraryRequest {PlayLogs = reducedLogs};
    }

    void IRequestResponseService.OnResponse(Response response)
    {
      LibraryResponse r = response as LibraryResponse;
      // The callback runs only for a response without an error, and only when something has
      // subscribed.
      if (!r.HasError && OnPlayLogUploaded != null)
      {
        OnPlayLogUploaded(r.Played);
      }
    }

    #endregion

    #region ILibaryManager

    /// <summary>
    /// Saves the play log.
    /// </summary>
    /// <param name="playLog">The play log.</param>
    public void SavePlayLog(IPlayLog playLog)
    {
      _libraryManager.SavePlayLog(playLog);
    }

    /// <summary>
    /// Last time a specific asset was played
    /// </summary>
    /// <returns></returns>
    public Dictionary<Guid, DateTime> GetLastPlayTimes()
    {
      return _libraryManager.GetLastPlayTimes();
    }

    /// <summary>
    ///Refreshes the file manifest.
    /// </summary>
    public void RefreshForwardAndStoreFileManifest()
    {
      _libraryManager.RefreshForwardAndStoreFileManifest();
    }

    /// <summary>
    /// Is the design located on the local file system
    /// </summary>
    /// <param name="urn">The URN.</param>
    /// <returns></returns>
    public bool IsDesignOnDisk(string urn)
    {
      return _libraryManager.IsDesignOnDisk(urn);
    }

    /// <summary>
    /// Gets the latest forward and store file from the given FTP location
    /// </summary>
    /// <returns></returns>
    public IAdditionalFile GetLatestForwardAndStoreFile(string ftpServer, string ftpDirectory, string localFolder,
                                                        string nameFilter, int? expirationDelayInMin)
    {
      return _libraryManager.GetLatestForwardAndStoreFile(ftpServer, ftpDirectory, localFolder, nameFilter,
                                                          expirationDelayInMin);
    }

    #endregion

    #region Static Helpers

    /// <summary>
    /// Full file name for a given design's URN
    /// </summary>
    /// <param name="URN"></param>
    /// <returns></returns>
    public static Uri DesignPath(string URN)
    {
      return Paths.GetMediaFilePath(URN);
    }

    public static Uri DesignTempPath(string URN)
    {
      return new Uri(System.IO.Path.Combine(Paths.TempDirectory, URN));
    }

    #endregion

    #region Dispose Things

    private static readonly ILogger _logger = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// The finalizer passes false so that _libraryManager is not touched during finalization.
    /// </summary>
    ~LibraryService() { Dispose(false); }
    private bool _disposed;

    public void Dispose()
    {
      Dispose(true);
      // After an explicit Dispose the finalizer has nothing left to do.
      GC.SuppressFinalize(this);
    }

    public void Dispose(bool disposing)
    {
      // Repeated calls do nothing once the first has finished.
      if (_disposed) return;
      if (disposing)
      {
        if (_libraryManager != null)
        {
          _libraryManager.Dispose();
        }
      }
      _disposed = true;
    }

    #endregion
  }
}
