/*
 * Runs a self-rescheduling one-second timer that keeps a zone's playlist stocked and fills
 * upcoming programmatic spots with ads. Each tick reads the preemption bounds from configuration,
 * asks listeners to generate more playlist when the latest spot is close, and then fetches ads for
 * eligible spots that start inside the preemption window. Ads come either from the design's own
 * URL or from the configured ad servers in priority order, sent directly or through the Cloud
 * Extender. A per-URL backoff manager suppresses calls after empty responses. Results reach the
 * owner only through the three events, and Enable must be called before any tick runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Timers;
using Elnero.Playback.Client.Shared.Collections;
using Elnero.Playback.Client.Shared.Logging;
using Elnero.Playback.Client.Shared.Programmatic;
using Elnero.Playback.Client.Shared.Programmatic.Interfaces;
using Elnero.Playback.Client.Shared.Programmatic.Models;
using Elnero.Playback.Client.Shared.Timers;
using Elnero.Playback.Shared.Clock;
using TorroRen.Configuration;
using TorroRen.Network.Interfaces;
using TorroRen.Playlist.EventArgs;
using TorroRen.Playlist.Interfaces;
using TorroRen.Playlist.Models;
using System.Collections;

namespace TorroRen.Playlist
{
    /// <summary>
    /// Owns the timer and subscribes to its Elapsed event, so callers must Dispose it to stop
    /// ticking and release the timer.
    /// </summary>
    public class PlaylistProgrammaticContentManager : IDisposable
    {
        /// <summary>
        /// Set by Dispose and checked in the tick's finally block, so a tick that finishes after
        /// disposal does not re-enable the timer.
        /// </summary>
        private bool _isDisposed = false;
        private readonly ITickableTimer _timer;
        private readonly Guid _zoneID;
        private readonly Size _zoneSize;
        /// <summary>
        /// Shared with the owner; spots are read here and mutated in place (MustSkip,
        /// ProgrammaticAds, loop counters).
        /// </summary>
        private readonly ThreadSafeList<ISpot> _playlist;
        private readonly IAdProviderFactory _adProviderFactory;
        /// <summary>
        /// Passed unchanged with every ad request, whether sent directly or through the Cloud
        /// Extender.
        /// </summary>
        private readonly IDictionary<string, string> _headers;
        private readonly ILogger _logger;
        private readonly IDesignSelector _designSelector;
        /// <summary>
        /// Values are timestamps per zone; only zones whose timestamp is within the last minute are
        /// sent in the playback context.
        /// </summary>
        private readonly Dictionary<Guid, DateTime> _slaveZones;
        private readonly INetworkService _networkService;
        private readonly IConfigurationService _configurationService;
        private readonly global::Player.Core.Services.AdServerConfigurations.IAdServerConfigurationService _adServerConfigurationService;
        /// <summary>
        /// Cached ad server list, refreshed by GetAdServers once it is older than the network
        /// check-in interval.
        /// </summary>
        private IList<AdServerConfiguration> _adServers;
        private readonly AdProviderExponentialDelayManager _adProviderExponentialDelayManager;
        private readonly IClock _systemClock;
        /// <summary>
        /// Starts at MinValue so the very first GetAdServers call always loads the configurations.
        /// </summary>
        private DateTime _lastAdServerConfigutationsFetch = DateTime.MinValue;
        

        /// <summary>
        /// Raised with the non-empty ad list each time a spot is successfully filled.
        /// </summary>
        public event EventHandler<ProgrammaticAdFetchedEventArgs> OnProgrammaticAdFetched;

        /// <summary>
        /// Raised with the date and time at which new playlist content should start.
        /// </summary>
        public event EventHandler<GeneratePlaylistEventArgs> OnPlaylistNeedsToBeGenerated;

        /// <summary>
        /// Raised whenever a spot is skipped or filled, since either changes the display times of
        /// later spots.
        /// </summary>
        public event EventHandler OnPlaylistDisplayTimesNeedsToBeEstimated;

        public PlaylistProgrammaticContentManager(Guid zoneID,
                                                  Size zoneSize,
                                                  ThreadSafeList<ISpot> playlist,
                                                  IDictionary<string, string> headers,
                                                  IAdProviderFactory adProviderFactory,
                                                  IDesignSelector designSelector,
                                                  ILogger logger,
                                                  Dictionary<Guid, DateTime> slaveZones,
                                                  ITickableTimer timer,
                                                  IClock systemClock,
                                                  INetworkService networkService,
                                                  global::Player.Core.Services.AdServerConfigurations.IAdServerConfigurationService adServerConfigurationService,
                                                  IConfigurationService configurationService)
        {
            _zoneID = zoneID;
            _zoneSize = zoneSize;
            _playlist = playlist;
            _adProviderFactory = adProviderFactory;
            _designSelector = designSelector;
            _headers = headers;
            _logger = logger;
            _slaveZones = slaveZones;
            _networkService = networkService;
            _adServerConfigurationService = adServerConfigurationService;
            _configurationService = configurationService;
            _timer = timer;
            _systemClock = systemClock;

            // Tracks failed attempts per ad request URL and decides when a URL may be called
            // again.
            _adProviderExponentialDelayManager = new AdProviderExponentialDelayManager(systemClock);

            // With AutoReset off the timer fires once; TimerOnElapsed re-enables it when done, so
            // ticks never overlap and each starts about one second after the previous one ends.
            _timer.AutoReset = false;
            _timer.Interval = 1000;
            _timer.Elapsed += TimerOnElapsed;
        }

        /// <summary>
        /// Nothing runs until this is called; the constructor only configures the timer.
        /// </summary>
        public void Enable()
        {
            _timer.Enabled = true;
        }

        /// <summary>
        /// Read from configuration on every access, default 20 seconds; a non-numeric value makes
        /// Convert.ToInt32 throw, which the tick handler catches and logs.
        /// </summary>
        public int MaxPreemtionInSec => Convert.ToInt32(_configurationService.GetValue("Elnero.Splash.Player.Playlist", "ProgrammaticContentManager.AdServingMaxPreemtionInSec", "20"));

        private bool ShowAdServingRequestPayload
        {
            get
            {
                // Re-read on every access, so the logging toggle takes effect without restarting;
                // callers read it several times per fetch.
                var configValue = _configurationService.GetValue("Elnero.Splash.Player.Playlist", "AdServingprogrammatic.ShowAdServingRequestPayload", "false");
                try
                {
                    // An unparsable value such as "yes" throws inside Convert.ToBoolean, lands in
                    // the catch, and yields false.
                    return configValue == null ? false : Convert.ToBoolean(configValue);
                }
                catch
                {
                    _logger.Warn("Can't read ShowAdServingRequestPayload config value");
                    return false;
                }
            }
        }
        

        private void TimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Default minimum is 5 seconds; together with the maximum this defines the window
                // in which spots get ads, e.g. 5 to 20 seconds ahead of now.
                var minPreemtionInSec = Convert.ToInt32(_configurationService.GetValue("Elnero.Splash.Player.Playlist", "ProgrammaticContentManager.AdServingMinPreemtionInSec", "5"));
                var maxPreemtionInSec = MaxPreemtionInSec;

                // Generation is checked first so newly requested spots can be covered by later
                // ticks.
                VerifyIfPlaylistNeedsToBeGenerated(maxPreemtionInSec);

                ManagePlaylistSpotsBumpableByProgrammatic(minPreemtionInSec, maxPreemtionInSec);

            }
            catch (Exception ex)
            {
                // Any exception, including bad configuration values, is logged and swallowed so
                // the timer keeps running.
                _logger.Error("An error occured while running PlaylistProgrammaticContentManager.TimerOnElapsed", ex);
            }
            finally
            {
                if (!_isDisposed)
                {
                    // Re-arming in finally keeps the loop alive after errors; the disposal check
                    // prevents restarting a disposed timer.
                    _timer.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Raises OnPlaylistNeedsToBeGenerated when the playlist has no playable spot, or when
        /// GeneratePlaylistConditions reports the latest spot is below the preemption horizon.
        /// </summary>
        private void VerifyIfPlaylistNeedsToBeGenerated(int maxPreemptionInSec)
        {
            // E.g. at 12:00:00 with a maximum of 20 seconds this horizon is 12:00:20.
            var maxPreemptionFromNow = _systemClock.Now.AddSeconds(maxPreemptionInSec);
            // Used as the generation start only when no playable spot exists.
            var lastSpotDisplayTime = _systemClock.Now;
            var generatePlaylist = false;

            if (_playlist.Where(x => !x.MustSkip).Any())
            {
                // Picks the spot with the latest estimated start among all spots, skipped ones
                // included.
                var lastSpotToDisplay = _playlist.OrderByDescending(x => x.EstimatedDisplayDateTime).First();
                if (GeneratePlaylistConditions.IsBelowThreshold(lastSpotToDisplay.EstimatedDisplayDateTime, maxPreemptionFromNow))
                {
                    generatePlaylist = true;
                    // Generation starts when that spot ends: a start of 12:00:15 with an adjusted
                    // duration of 8000 ms gives 12:00:23.
                    lastSpotDisplayTime = lastSpotToDisplay.EstimatedDisplayDateTime.AddMilliseconds(lastSpotToDisplay.AdjustedDurationInMs);
                }
            }
        else
            {
                // With no playable spot, generation starts from now.
                generatePlaylist = true;
            }

            if (generatePlaylist)
            {
                OnPlaylistNeedsToBeGenerated?.Invoke(this, new GeneratePlaylistEventArgs(lastSpotDisplayTime));
            }
        }

        /// <summary>
        /// Walks the spots starting inside the preemption window in time order, and for each
        /// without ads decides whether to skip it, fetch ads for it, or leave it alone, raising
        /// OnPlaylistDisplayTimesNeedsToBeEstimated after each change.
        /// </summary>
        private void ManagePlaylistSpotsBumpableByProgrammatic(int minPreemtionInSec, int maxPreemtionInSec)
        {
            // Window is inclusive at both ends: at 12:00:00 with bounds 5 and 20 it covers
            // 12:00:05 to 12:00:20.
            var periodStartTime = _systemClock.Now.AddSeconds(minPreemtionInSec);
            var periodEndDateTime = _systemClock.Now.AddSeconds(maxPreemtionInSec);

            // Only spots that have a loop, start before that loop ends and are not skipped
            // qualify; ToList materializes the matches before the loop, so setting MustSkip inside
            // it does not alter the sequence being iterated.
            foreach (var spot in _playlist.Where(x => x.EstimatedDisplayDateTime >= periodStartTime &&
                                                        x.EstimatedDisplayDateTime <= periodEndDateTime &&
                                                        x.Loop != null &&
                                                        x.EstimatedDisplayDateTime < x.Loop.End &&
                                                        !x.MustSkip).OrderBy(x => x.EstimatedDisplayDateTime).ToList())
            {
                // A fetch always leaves ProgrammaticAds non-null (an empty list on failure), so
                // each spot is processed at most once across ticks.
                if (spot.ProgrammaticAds == null && spot.Loop != null)
                {
                    // Peeks rather than consumes the execution, so the chosen design is only
                    // inspected here.
                    var execution = spot.PeekExecution(_designSelector);
                    // The unsold cap is in seconds and the counter in milliseconds: with 30
                    // seconds allowed, 30500 ms queued exceeds 30000 and the spot is skipped,
                    // while exactly 30000 is not.
                    if (spot.ProgrammaticSpotType == ProgrammaticSpotType.Unsold && spot.Loop.UnsoldDurationInMillisecondsQueued > (spot.Loop.TotalUnsoldSeconds * 1000))
                    {
                        _logger.WarnFormat("Programmatic Caching - Detected an unsold spot but total unsold time has already been reached. Played Unsold Time in Loop: {0}ms      Loop Unsold Time Played: {1}s         Zone [{2}].", spot.Loop.UnsoldDurationInMillisecondsQueued, spot.Loop.TotalUnsoldSeconds, _zoneID.ToString());
                        spot.MustSkip = true;
                        OnPlaylistDisplayTimesNeedsToBeEstimated?.Invoke(this, new System.EventArgs());
                    }
                    else if (spot.ProgrammaticSpotType == ProgrammaticSpotType.Reserved && spot.Loop.ReservedProgrammaticContentDurationInMillisecondsQueued > (spot.Loop.ReservedProgrammaticContentDurationInSeconds * 1000))
                    {
                        _logger.WarnFormat("Programmatic Caching - Detected a programmatic spot but total reserved programmatic time has already been reached. Played Reserved Programmatic Time in Loop: {0}ms      Loop Programmatic Time Played: {1}s         Zone [{2}].", spot.Loop.ReservedProgrammaticContentDurationInMillisecondsQueued, spot.Loop.ReservedProgrammaticContentDurationInSeconds, _zoneID.ToString());
                        spot.MustSkip = true;
                        OnPlaylistDisplayTimesNeedsToBeEstimated?.Invoke(this, new System.EventArgs());
                    }
                    else if (spot.ProgrammaticSpotType != default(ProgrammaticSpotType) || (execution != null && execution.MustFetchProgrammaticContent))
                    {
                        _logger.InfoFormat("Programmatic Caching - Detected a programmatic spot that should start at {0}.      Zone [{1}].", spot.EstimatedDisplayDateTime.ToString("yyyy/MM/dd HH:mm:ss"), _zoneID.ToString());
                        if (FetchSpotProgrammaticAds(spot, execution))
                        {
                            // Reserved time is charged only after a successful fetch, using the
                            // spot's adjusted duration.
                            if (spot.ProgrammaticSpotType == ProgrammaticSpotType.Reserved)
                            {
                                spot.Loop.ReservedProgrammaticContentDurationInMillisecondsQueued += spot.AdjustedDurationInMs;
                            }

                            // A spot with no booking counts toward unsold time; a reserved spot
                            // without a booking is charged to both counters.
                            if (spot.BookingID == null)
                            {
                                spot.Loop.UnsoldDurationInMillisecondsQueued += spot.AdjustedDurationInMs;
                            }
                            OnPlaylistDisplayTimesNeedsToBeEstimated?.Invoke(this, new System.EventArgs());
                        }
                        else if (execution?.Design == null || execution.Design.SkipSpotIfEmptyVast)
                        {
                            spot.MustSkip = true;
                            OnPlaylistDisplayTimesNeedsToBeEstimated?.Invoke(this, new System.EventArgs());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the playback context, fetches ads from the design's URL if it has one or
        /// otherwise from the configured servers, stores the result on the spot and returns whether
        /// any ad came back.
        /// </summary>
        private bool FetchSpotProgrammaticAds(ISpot spot, IExecution execution)
        {
            // E.g. at 12:00:00 a slave zone stamped 11:59:30 is included and one stamped 11:58:50
            // is not.
            var slaveZoneIDs = _slaveZones.Where(x => x.Value > _systemClock.Now.AddMinutes(-1)).Select(x => x.Key).ToList();
            var playbackContext = GeneratePlaybackContext(spot, slaveZoneIDs);

            if (ShowAdServingRequestPayload)
            {
                _logger.InfoFormat("Start fetching spot for programmatic spot that should start at {0}.      Zone [{1}]", spot.EstimatedDisplayDateTime, _zoneID.ToString());
            }
            // A design-specific URL overrides the configured ad servers entirely.
            if (string.IsNullOrEmpty(execution?.Design?.ProgrammaticUrl))
            {
                spot.ProgrammaticAds = FetchProgrammaticAds(playbackContext);
            }
            else
            {
                var adServerUrl = execution.Design.ProgrammaticUrl;
                spot.ProgrammaticAds = FetchProgrammaticAds(adServerUrl, playbackContext);
            }
            
            // Both fetch paths return a non-null list, so Any is safe to call here.
            if (spot.ProgrammaticAds.Any())
            {
                if (ShowAdServingRequestPayload)
                {
                    _logger.InfoFormat("Programmatic Ads returned for programmatic spot that should start at {0}.      Zone [{1}]", spot.EstimatedDisplayDateTime, _zoneID.ToString());
                }
                // Listeners receive the same list stored on the spot.
                OnProgrammaticAdFetched?.Invoke(this, new ProgrammaticAdFetchedEventArgs(spot.ProgrammaticAds));
                return true;
            }
            else
            {
                if (ShowAdServingRequestPayload)
                {
                    _logger.InfoFormat("No programmatic spot returned for programmatic spot that should start at {0}.      Zone [{1}]", spot.EstimatedDisplayDateTime, _zoneID.ToString());
                }
                return false;
            }
        }
        
        /// <summary>
        /// Tries the configured servers in ascending Priority and returns the first non-empty
        /// result, so a lower Priority value is asked first; returns an empty list when every
        /// server is in backoff or returns nothing.
        /// </summary>
        private List<Ad> FetchProgrammaticAds(PlaybackContext playbackContext)
        {
            var adServers = GetAdServers().OrderBy(x => x.Priority);
            foreach (var adServer in adServers)
            {
                // A URL in backoff is skipped without a request and without adding another failed
                // attempt.
                if (!_adProviderExponentialDelayManager.CanCallAdProvider(adServer.AdRequestUrl))
                {
                    _logger.Info("Skipping sending Ad Request due to too many consecutive empty responses. Please ensure that the face ID " + _zoneID.ToString() + " is configured in the AdServer. AdRequestUrl: " + adServer.AdRequestUrl);
                    continue;
                }

                List<Ad> ads;

                // Behind the Cloud Extender the request is relayed through the network service
                // instead of calling the provider directly.
                if (_networkService.IsBehindCloudExtender)
                {
                    ads = FetchProgrammaticAdsThroughCloudExtender(adServer, playbackContext, _headers);
                }
                else
                {
                    ads = _adProviderFactory.Create(adServer, _logger, ShowAdServingRequestPayload)
                    .SendAdRequest(playbackContext, _headers)
                    .ToList();
                }

                if (ads != null && ads.Any())
                {
                    if (ShowAdServingRequestPayload)
                    {
                        // Only logs detail about each returned ad; the list itself is not changed.
                        foreach (var vastAdsInfo in ads)
                        {
                            string mediaFile = "MediaFiles: ";
                            string impressionUrls = "Impression Url: ";
                            string trackingEvents = "Tracking Events: ";
                            vastAdsInfo.MediaFiles.ForEach(x => mediaFile = mediaFile + x.Url + "; ");
                            vastAdsInfo.ImpressionUrls.ForEach(x => impressionUrls = impressionUrls + x + "; ");
                            vastAdsInfo.TrackingEvents.ForEach(x => trackingEvents = trackingEvents + x.Url + " - " + x.Type + "; ");
                            _logger.Info("Fetch VastAds Info: ID: " + vastAdsInfo.Id + " |Selected Media: " + vastAdsInfo.SelectedMediaFile.FileUrn + " |Provider: " + vastAdsInfo.AdProviderName + " |" + mediaFile + " |FTP: " + (vastAdsInfo.ForwardAndStore == null ? "Empty |" : "Server: " + vastAdsInfo.ForwardAndStore?.FtpServerUrl + ", Username: " + vastAdsInfo.ForwardAndStore?.FtpUsername + ", Remote Folder: " + vastAdsInfo.ForwardAndStore?.FtpFolder + ", Local Folder: " + vastAdsInfo.ForwardAndStore?.LocalFolder + "   |") + impressionUrls + " |" + trackingEvents);
                        }
                    }

                    // A non-empty response clears the URL's failure count so it is called normally
                    // again.
                    _adProviderExponentialDelayManager.ResetFailedAttempts(adServer.AdRequestUrl);
                    return ads;
                }
                else
                {
                    if (ShowAdServingRequestPayload)
                    {
                        _logger.InfoFormat("No ads were fetched from Ad Response from: {0},", adServer.AdRequestUrl);
                    }

                    // Each empty response counts as a failure for this URL, lengthening its
                    // backoff, and the next server in priority order is tried.
                    _adProviderExponentialDelayManager.AddFailedAttempts(adServer.AdRequestUrl);
                }
            }

            return new List<Ad>();
        }

        /// <summary>
        /// Same flow as the server-list overload but for a single design URL: a URL in backoff
        /// yields an empty list silently, and failures and successes update the backoff the same
        /// way.
        /// </summary>
        private List<Ad> FetchProgrammaticAds(string adServerUrl, PlaybackContext playbackContext)
        {
            if (!_adProviderExponentialDelayManager.CanCallAdProvider(adServerUrl))
            {
                return new List<Ad>();
            }

            List<Ad> ads;

            if (_networkService.IsBehindCloudExtender)
            {
                ads = FetchProgrammaticAdsThroughCloudExtender(adServerUrl, playbackContext, _headers);
            }
            else
            {
                ads = _adProviderFactory.Create(adServerUrl, _logger).SendAdRequest(playbackContext, _headers).ToList();
            }
            if (ads != null && ads.Any())
            {
                if (ShowAdServingRequestPayload)
                {
                    _logger.Info("Fetch VastAds Info:");
                    foreach (var vastAdsInfo in ads)
                    {
                        string mediaFile = "MediaFiles: ";
                        string impressionUrls = "Impression Url: ";
                        string trackingEvents = "Tracking Events: ";
                        vastAdsInfo.MediaFiles.ForEach(x => mediaFile = mediaFile + x.Url + ", ");
                        vastAdsInfo.ImpressionUrls.ForEach(x => impressionUrls = impressionUrls + x + ", ");
                        vastAdsInfo.TrackingEvents.ForEach(x => trackingEvents = trackingEvents + x.Url + " - " + x.Type + ", ");
                        _logger.Info("ID: " + vastAdsInfo.Id + "; Selected Media: " + vastAdsInfo.SelectedMediaFile.FileUrn + "; Provider: " + vastAdsInfo.AdProviderName + "; " + mediaFile + "; FTP: " + (vastAdsInfo.ForwardAndStore == null ? "Empty |" : "Server: " + vastAdsInfo.ForwardAndStore?.FtpServerUrl + ", Username: " + vastAdsInfo.ForwardAndStore?.FtpUsername + ", Remote Folder: " + vastAdsInfo.ForwardAndStore?.FtpFolder + ", Local Folder: " + vastAdsInfo.ForwardAndStore?.LocalFolder + "   |") + impressionUrls + "; " + trackingEvents + ";");
                    } 
                }

                _adProviderExponentialDelayManager.ResetFailedAttempts(adServerUrl);
            }
            else
            {
                if (ShowAdServingRequestPayload)
                {
                    _logger.Info("Fail to fetch Ads from: " + adServerUrl);
                }
                _adProviderExponentialDelayManager.AddFailedAttempts(adServerUrl);
            }

            // Falls back to an empty list so callers can always call Any on the result.
            return ads ?? new List<Ad>();
        }

        /// <summary>
        /// Wraps a bare URL, the mapped context and the headers into a generic request for the
        /// Cloud Extender.
        /// </summary>
        private List<Ad> FetchProgrammaticAdsThroughCloudExtender(string adServerUrl, PlaybackContext context, IDictionary<string, string> requestHeaders)
        {
            var request = new TorroRen.Common.AdProviderAdGenericRequest()
            {
                Url = adServerUrl,
                Context = ModelMapperForDTO.ConvertFrom(context),
                Headers = requestHeaders
            };

            if (ShowAdServingRequestPayload)
            {
                _logger.Info("Fetching programmatic Ads through Cloud Extender, Request sent to Cloud Extender: " + request.Url);
            }

            return SendRequestThroughCloudExtender(request, request.Url);
        }

        /// <summary>
        /// Unlike the URL overload, sends the server's name, request URL and API key so the Cloud
        /// Extender can call that configured server.
        /// </summary>
        private List<Ad> FetchProgrammaticAdsThroughCloudExtender(AdServerConfiguration adServer, PlaybackContext context, IDictionary<string, string> requestHeaders)
        {
            var request = new TorroRen.Common.AdProviderAdRequest()
            {
                AdServer = new TorroRen.Common.AdServerDTO()
                {
                    Name = adServer.Name,
                    Url = adServer.AdRequestUrl,
                    ApiKey = adServer.ApiKey
                },
                Context = ModelMapperForDTO.ConvertFrom(context),
                Headers = requestHeaders
            };

            if (ShowAdServingRequestPayload)
            {
                _logger.Info("Fetching programmatic Ads through Cloud Extender, Request sent to Cloud Extender: " + request.AdServer.Url);
            }

            return SendRequestThroughCloudExtender(request, request.AdServer.Url);
        }

        /// <summary>
        /// Returns the cached server list, reloading it when it is missing or older than the
        /// current check-in interval: with a 5-minute interval and a load at 12:00, a call at
        /// 12:05:30 (5.5 minutes) reloads.
        /// </summary>
        private IEnumerable<AdServerConfiguration> GetAdServers()
        {
            if (_adServers == null || _systemClock.Now.Subtract(_lastAdServerConfigutationsFetch).TotalMinutes > _networkService.CurrentCheckInInterval.TotalMinutes)
            {
                _adServers = _adServerConfigurationService.GetAdServerConfigurations();
                _lastAdServerConfigutationsFetch = _systemClock.Now;
            }

            return _adServers;
        }

        /// <summary>
        /// Sends the request through the network service and maps the returned DTOs to Ad objects;
        /// a null response, a response carrying an exception, a response of another type or one
        /// without ads all yield an empty list.
        /// </summary>
        private List<Ad> SendRequestThroughCloudExtender(Agatha.Common.Request request, string url)
        {
            var response = _networkService.SendRequest(request);

            if (response == null)
            {
                _logger.DebugFormat("Unable to deserialize the Ad response.");
            }
            else if (response.Exception != null)
            {
                // Placeholders are swapped relative to argument order, so the URL appears before
                // the exception message.
                _logger.ErrorFormat("An error occured sending the Ad request to the Cloud Extender {1} : {0}", response.Exception.Message, url);
            }else
            {
                var adResponse = response as TorroRen.Common.AdProviderAdResponse;
                if (adResponse?.Ads != null)
                {
                    return adResponse.Ads.Select(x => ModelMapperForDTO.ConvertFrom(x)).ToList();
                }
            }

            return new List<Ad>();
        }

        /// <summary>
        /// Describes the zone (ID, size, location, recently seen slave zones) and the spot's start
        /// time and loop maximum length for the ad request.
        /// </summary>
        private PlaybackContext GeneratePlaybackContext(ISpot spot, List<Guid> slaveZoneIDs)
        {
            // Location comes from the service locator; a missing latitude or longitude is sent as
            // 0.
            var info = TorroRen.ServiceStack.ServiceManager.Get<global::Player.Core.Services.LocationAwareness.LocationAwarenessService>().Info;
            return new PlaybackContext
            {
                Zone = new ZoneContext
                {
                    ZoneID = _zoneID,
                    Width = _zoneSize.Width,
                    Height = _zoneSize.Height,
                    Latitude = (float)info.Latitude.GetValueOrDefault(),
                    Longitude = (float)info.Longitude.GetValueOrDefault(),
                    SlaveZoneIDs = slaveZoneIDs
                },
                DisplayDateTime = spot.EstimatedDisplayDateTime,
                SpotMaxDuration = spot.Loop.MaxSpotLength
            };
        }

        /// <summary>
        /// Detaching the handler before disposing the timer stops new ticks; the flag stops a tick
        /// already running from re-enabling the timer.
        /// </summary>
        public void Dispose()
        {
            _timer.Elapsed -= TimerOnElapsed;
            _timer.Dispose();
            _isDisposed = true;
        }
    }
}
