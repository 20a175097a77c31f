/*
 * Connects the CMS playlist exchange to the zones' playback. Initialise must run first, because it
 * creates the PlaylistManager that nearly every member delegates to. A playlist response is stored
 * through that manager unless it carries an error. Programmatic ads become stored programmatic
 * designs, and listeners are then notified. Spots are built from bundle designs or from the
 * library's default media. Design selectors are cached per zone under a lock. HttpRequestGet
 * design events fire on their own background threads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Agatha.Common;
using Elnero.Playback.Client.Shared.Logging;
using Elnero.Playback.Client.Shared.Programmatic.Models;
using TorroRen.Common;
using TorroRen.Library;
using TorroRen.Playlist.Interfaces;
using TorroRen.Playlist.Models;
using TorroRen.ServiceStack;
using Design = TorroRen.Playlist.Models.Design;

namespace TorroRen.Playlist
{
    /// <summary>
    /// Keeps the CMS playlist (through PlaylistManager) and hands the zones their loops, spots and
    /// design selectors.
    /// </summary>
    public class PlaylistService : IInitialiseService, IRequestResponseService, IPlaylistService, IDisposable
    {
        private static readonly ILogger Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Null until Initialise, so calling any delegating member before it throws
        /// NullReferenceException. Dispose copes with it being null.
        /// </summary>
        private PlaylistManager _playlistManager;
        /// <summary>
        /// Entries are added on first request and never removed, and every access goes through
        /// _designSelectorsMutex.
        /// </summary>
        private readonly Dictionary<Guid, IDesignSelector> _designSelectors = new Dictionary<Guid, IDesignSelector>();
        private readonly object _designSelectorsMutex = new object();
        private bool _disposed;

        /// <summary>
        /// Raised after programmatic ads were stored as programmatic designs.
        /// </summary>
        public event EventHandler OnProgrammaticDesignsRefreshed;

        string IService.ServiceName
        {
            get { return "TorroRen.Playlist.PlaylistService"; }
        }

        /// <summary>
        /// Milliseconds taken off every spot so the next one can be queued in time.
        /// </summary>
        public int SpotDurationReductionMs
        {
            // Read from configuration on every access, so a changed value applies to the next spot
            // built. It is 0 when unset.
            get { return ServiceManager.ConfigurationService.GetIntValue("TorroRen.Playlist", "PlaylistService.SpotDurationReductionMs", 0); }
        }

        public int LongestDesignDurationMs
        {
            // Each read runs two max() queries against the database, so callers should not poll it
            // in a tight loop.
            get { return _playlistManager.GetLongestDesignDurationMs(); }
        }

        public void Initialise()
        {
            _playlistManager = new PlaylistManager();
        }

        #region Communication

        Request IRequestResponseService.GetRequest()
        {
            return new PlaylistRequest { IsBookingSeparationCategoriesEnabled = true };
        }

        void IRequestResponseService.OnResponse(Response response)
        {
            // Responses of any other type are ignored.
            var playlistResponse = response as PlaylistResponse;
            if (playlistResponse == null)
                return;

            // An error response leaves the previously stored playlist untouched rather than
            // overwriting it.
            if (playlistResponse.Exception != null)
            {
                Logger.WarnFormat("Playlist response carries an error and is not stored: {0}", playlistResponse.Exception.Message);
                return;
            }

            _playlistManager.Save(playlistResponse.ZoneLoops, playlistResponse.ZoneLoopSpots, playlistResponse.Designs,
                playlistResponse.DesignEvents, playlistResponse.DesignContentCategories, playlistResponse.ChannelSubLoops);
        }

        #endregion

        #region Designs

        public IList<Guid> GetDesignsIDs()
        {
            return _playlistManager.GetDesignsIDs();
        }

        public IList<IProgrammaticDesign> GetProgrammaticDesigns()
        {
            return _playlistManager.GetProgrammaticDesigns();
        }

        public IList<IDesign> GetDesignsWithForwardAndStore()
        {
            return _playlistManager.GetDesignsWithForwardAndStore();
        }

        /// <summary>
        /// Stores the selected media file of each ad as a programmatic design (so the library
        /// downloads it) and tells listeners.
        /// </summary>
        public void SaveProgrammaticAds(List<Ad> ads)
        {
            // A null list counts as empty. Ads with no selected media file or an empty Url are
            // dropped. An empty result is still saved, so the manager's seven-day purge still
            // runs.
            var designs = (ads ?? new List<Ad>()).Where(x => x != null && x.SelectedMediaFile != null && !string.IsNullOrEmpty(x.SelectedMediaFile.Url))
                .Select(x =>
                {
                    Uri uri;
                    return (IProgrammaticDesign)new ProgrammaticDesign
                    {
                        MediaUrl = x.SelectedMediaFile.Url,
                        FileUrn = x.SelectedMediaFile.FileUrn,
                        AdServerHostName = Uri.TryCreate(x.SelectedMediaFile.Url, UriKind.Absolute, out uri) ? uri.Host : string.Empty,
                        LastUpdate = DateTime.Now,
                        IsVpaid = x.SelectedMediaFile.IsVpaid,
                        Extensions = x.ForwardAndStore == null ? null : new ProgrammaticDesignExtensions
                        {
                            ForwardAndStoreAttributes = new ForwardAndStoreAttribute
                            {
                                FtpServerUrl = x.ForwardAndStore.FtpServerUrl,
                                FtpUsername = x.ForwardAndStore.FtpUsername,
                                FtpPassword = x.ForwardAndStore.FtpPassword,
                                LocalFolder = x.ForwardAndStore.LocalFolder,
                                FtpFolder = x.ForwardAndStore.FtpFolder
                            }
                        }
                    };
                }).ToList();

            // The ToList above has already run the projection, so all LastUpdate values are taken
            // before the manager's lock is entered.
            _playlistManager.SaveProgrammaticDesigns(designs);

            // Raised only after the save returns. If the save throws, listeners are not notified.
            OnProgrammaticDesignsRefreshed?.Invoke(this, System.EventArgs.Empty);
        }

        #endregion

        #region Loops and spots

        /// <summary>
        /// One selector per zone, kept for the life of the service so bundle rotation carries on
        /// from loop to loop.
        /// </summary>
        public IDesignSelector GetDesignSelector(Guid zoneID)
        {
            // Without the lock, two zones asking at once could race in Dictionary.Add, and one
            // would throw on the duplicate key.
            lock (_designSelectorsMutex)
            {
                IDesignSelector selector;
                if (!_designSelectors.TryGetValue(zoneID, out selector))
                {
                    selector = new DesignSelector();
                    _designSelectors.Add(zoneID, selector);
                }
                return selector;
            }
        }

        public ILoop GenerateLoop(DateTime asOfDateTime, Guid zoneID, Size zoneSize, bool isSlaveZone, bool forceUnrollLoop, int? loopIterationNumber, bool isClockSyncEnabled)
        {
            // The manager takes asOfDateTime after zoneSize, unlike this method's own parameter
            // order.
            return _playlistManager.GenerateLoop(zoneID, zoneSize, asOfDateTime, isSlaveZone, forceUnrollLoop, loopIterationNumber, isClockSyncEnabled);
        }

        public ILoop GetActiveZoneLoop(Guid zoneID, DateTime time)
        {
            return _playlistManager.GetActiveZoneLoop(zoneID, time);
        }

        /// <summary>
        /// A spot playing the designs of one bundle; null when the bundle has no design for the
        /// zone. With forceFullScreen the spot gets full-screen copies of the designs.
        /// </summary>
        public ISpot GetSpot(int durationS, Guid bundleId, Size zoneSize, bool forceFullScreen = false)
        {
            var designs = _playlistManager.GetBundleDesigns(bundleId, zoneSize);
            if (!designs.Any())
                return null;

            // Designs already marked full screen are reused. The rest are cloned so the flag
            // change does not touch the instances the manager returned.
            if (forceFullScreen)
            {
                designs = designs.Select(d =>
                {
                    if (d.ForceFullScreen)
                        return d;
                    var copy = d.Clone();
                    copy.ForceFullScreen = true;
                    return copy;
                }).ToList();
            }

            return new Spot(durationS, SpotDurationReductionMs, designs);
        }

        /// <summary>
        /// A spot playing the library's default media; without a default file the spot has no
        /// design.
        /// </summary>
        public ISpot GetDefaultSpot(int durationS, Size zoneSize)
        {
            var designs = new List<IDesign>();
            var library = ServiceManager.LibraryService;
            // With no library service or no default file, the spot still gets built, with an empty
            // design list. This method never returns null.
            if (library != null && library.HasDefaultFile)
            {
                // The default file's ID serves as both DesignID and BundleID.
                designs.Add(new Design
                {
                    DesignID = LibraryService.DefaultFileID,
                    BundleID = LibraryService.DefaultFileID,
                    URN = library.DefaultFileURN,
                    Width = zoneSize.Width,
                    Height = zoneSize.Height,
                    Stretch = Elnero.Playback.Client.Shared.Enumerations.Stretch.Uniform,
                    ContentTypeID = Elnero.Playback.LoopGenerator.Enumerations.ContentType.Filler
                });
            }

            return new Spot(durationS, SpotDurationReductionMs, designs);
        }

        /// <summary>
        /// The fallback bundle, else the default media, each design playing at least
        /// minimumDurationMs.
        /// </summary>
        public ISpot GetFallbackOrDefault(int minimumDurationMs, int durationS, Size zoneSize)
        {
            // GetSpot returns null for a bundle with no designs. GetDefaultSpot never does, so
            // spot is always non-null here.
            var spot = GetSpot(durationS, LibraryService.FallbackBundleID, zoneSize) ?? GetDefaultSpot(durationS, zoneSize);
            foreach (var design in spot.Bundle)
            {
                // For example, minimumDurationMs 5000 makes every design in the spot play for at
                // least five seconds, whichever source supplied it.
                design.MinimumDurationMs = minimumDurationMs;
            }
            return spot;
        }

        /// <summary>
        /// The custom play of the management interrupt: the interrupt bundle; null when it has no
        /// design.
        /// </summary>
        public ISpot GetDiagnosticsSpot(int durationS)
        {
            // Size.Empty is passed as the zone size.
            return GetSpot(durationS, LibraryService.InterruptBundleID, Size.Empty);
        }

        #endregion

        #region Design events

        /// <summary>
        /// Runs the action of a design event. HttpRequestGet calls the URL in Params in the
        /// background (tracking pixels); other actions are logged and ignored.
        /// </summary>
        public void HandleDesignEvent(IDesignEvent designEvent)
        {
            // A null event is ignored.
            if (designEvent == null)
                return;

            switch (designEvent.ActionCode)
            {
                // A case-sensitive match. Any other action code falls through to the warning
                // below.
                case "HttpRequestGet":
                    // Copied into a local so the thread lambda captures the string rather than the
                    // event object.
                    var url = designEvent.Params;
                    // One thread per event, so the caller is never blocked by the request.
                    // IsBackground keeps an unfinished request from holding the process open at
                    // exit.
                    new Thread(() => SendHttpGet(url)) { IsBackground = true, Name = "DesignEventHttpRequestGet" }.Start();
                    break;
                default:
                    Logger.WarnFormat("Design event {0} has an unknown action [{1}]", designEvent.DesignEventID, designEvent.ActionCode);
                    break;
            }
        }

        private static void SendHttpGet(string url)
        {
            try
            {
                // A null or invalid URL throws here and is caught below, so a bad Params value
                // only produces a warning.
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                // A ten-second limit for getting the response.
                request.Timeout = 10000;
                // HttpWebRequest throws a WebException for error status codes. Only successful
                // answers reach the debug line; failures go to the warning.
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    Logger.DebugFormat("Design event HttpRequestGet {0} answered {1}", url, (int)response.StatusCode);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Design event HttpRequestGet failed for " + url, ex);
            }
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Repeated calls return early. The manager's own Dispose only sets its flag.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            _playlistManager?.Dispose();
        }

        #endregion
    }
}
