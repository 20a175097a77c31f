/*
 * Keeps the player in touch with its control server and sends outbound HTTP GET requests.
 * Initialise must run first, because it creates the network manager, the proxy settings and the
 * recovery timer that the rest of the code relies on. Each check-in is a one-shot scheduler job
 * that runs on its own background thread. It builds a request processor (WCF over HTTP, or TCP
 * when an override IP is configured), attaches requests from the player, the core services and the
 * extensions, and passes each response back to its service. It then sends an acknowledgement and
 * schedules the next job. A timer aborts a check-in thread that hangs for about three check-in
 * intervals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Timers;
using Elnero.Playback.Client.Shared.Communication;
using Elnero.Playback.Client.Shared.Communication.Http;
using Elnero.Playback.Client.Shared.Communication.Interfaces;
using Agatha.Common;
using Elnero.Playback.Client.Shared.Communication.Extensions;
using Elnero.Playback.Client.Shared.Communication.Tcp;
using Elnero.Playback.Client.Shared.Communication.Wcf;
using Elnero.Playback.Client.Shared.EventLog.Enumerations;
using Elnero.Playback.Client.Shared.Kernel;
using Elnero.Playback.Shared;
using Elnero.Playback.Shared.Attributes;
using Player.Core.Services.AdServerConfigurations;
using Player.Core.Services.LocationAwareness;
using Player.Core.Services.OperatingHours;
using Player.Core.Services.TakeOverMessage;
using Elnero.Playback.Shared.Exceptions;
using Elnero.Playback.Shared.Extensions;
using TorroRen.Common;
using TorroRen.Configuration;
using TorroRen.Layout;
using TorroRen.Library;
using TorroRen.Network.Interfaces;
using TorroRen.Player;
using TorroRen.Playlist;
using TorroRen.Tasks;
using TorroRen.ServiceStack;
using Player.Core.Services.DynamicContent;
using Elnero.Playback.Client.Shared.Logging;

namespace TorroRen.Network
{
    public partial class NetworkService : IInitialiseService, INetworkService, IDisposable
    {
        #region Fields

        private static readonly ILogger Logger = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        private bool _disposed;
        private INetworkManager _networkManager;
        /// <summary>
        /// Registered with the event log service in the constructor, and used as the source for
        /// every check-in error written to the event log.
        /// </summary>
        internal static readonly Guid EventSourceID = new Guid("0b3be050-bcdd-46eb-b98a-906bb3bd534b");
        /// <summary>
        /// Runs an extension's GetRequest on a separate background thread so that one slow
        /// extension cannot stall the check-in for longer than the timeout. The caller passes 30
        /// seconds.
        /// </summary>
        private static readonly Func<IRequestResponseService, TimeSpan, ExtensionRequest> TryGetExtensionRequest = (service, timeout) =>
        {
            ExtensionRequest result = null;
            // The worker thread writes result through the closure. It is read only after Join has
            // returned true, which means the worker has finished.
            var thread = new Thread(ts => Elnero.Playback.Client.Shared.Threading.ThreadStart(() => { result = (ExtensionRequest)(service.GetRequest()); }))
            {
                IsBackground = true
            };
            thread.Start();

            // When Join times out, the worker is aborted and a TimeoutException is thrown.
            // PrepareExtensionRequests wraps that as an extension-type PrepareRequestException.
            if (thread.Join(timeout) == false)
            {
                thread.Abort();
                throw new TimeoutException();
            }

            return result;
        };

        /// <summary>
        /// Every failure to build or add a core request becomes a Core-typed
        /// PrepareRequestException. ScheduledCheckIn therefore reports it as a general request
        /// error and keeps the next check-in Full. The first failing service stops the remaining
        /// requests from being attached.
        /// </summary>
        private static readonly Action<IRequestDispatcher, IRequestResponseService> TryAttachCoreRequest = (dispatcher, service) =>
        {
            try
            {
                dispatcher.Add(service.GetRequest());
            }
            catch (Exception e)
            {
                throw new PrepareRequestException("Error preparing request", e, RequestResponseType.Core, service.GetType());
            }
        };

        /// <summary>
        /// The lambda defers fetching the response until it is inside the try block, so failures
        /// raised by the dispatcher's Get are wrapped too.
        /// </summary>
        private static readonly Action<IRequestResponseService, Func<Response>> TryDispatchCoreResponse = (service, get) =>
        {
            try
            {
                Response response = get();
                // A missing response is only logged, and that service's OnResponse is not called.
                // Example: no LayoutResponse leads to a warning naming LayoutService, and dispatch
                // moves on.
                if (response == null)
                {
                    Logger.WarnFormat("No response for [{0}]", service.GetType());
                    return;
                }

                // The cast requires every core response to derive from BaseTorroRenResponse. Any
                // other type throws InvalidCastException, which ends up wrapped as a
                // DispatchResponseException.
                if (((BaseTorroRenResponse)response).HasError)
                {
                    // This throws whenever the response carries exception info, so OnResponse is
                    // skipped. When HasError is set but no exception info is present, it returns
                    // and OnResponse still runs.
                    HandleResponseException(response);
                }

                service.OnResponse(response);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new CommunicationException("A communication error occurred. Check the inner exception.", e);
            }
            catch (CheckinDisabledException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DispatchResponseException("Error dispatching response", e, RequestResponseType.Core, service.GetType());
            }
        };

        /// <summary>
        /// Set only on Linux, in the constructor, and stays false on every other platform. That
        /// also forces UseCurl to false there.
        /// </summary>
        private volatile bool _curlAvailable;
        #endregion

        #region Properties

        /// <summary>
        /// Re-read on every access, so a configuration change takes effect without a restart. The
        /// value must equal "true" exactly, because == is case-sensitive, so "True" turns curl off.
        /// </summary>
        private bool UseCurl
        {
            get { return _curlAvailable && ServiceManager.ConfigurationService.GetValue(NetworkServiceSection, NetworkServiceConfigKeys.HttpRequestUseCurl) == "true"; }
        }

        #endregion

        #region Events

        /// <summary>
        ///     OnCheckingIn handler.
        /// </summary>
        public delegate void OnCheckingInHandler(object sender, EventArgs e);

        /// <summary>
        ///     OnCheckedIn event handler.
        /// </summary>
        public delegate void OnCheckedInHandler(object sender, CheckedInEventArgs e);

        /// <summary>
        ///     Fires every time the service checks into the control panel.
        /// </summary>
        public event OnCheckingInHandler OnCheckingIn;

        /// <summary>
        ///     Fires every time the service finishes the periodic check into the control panel.
        /// </summary>
        public event OnCheckedInHandler OnCheckedIn;

        #endregion

        #region Constructors/Finalizers

        /// <summary>
        /// The ServicePointManager settings are process-wide and affect every HttpWebRequest and
        /// WCF HTTP call in the application, not just this service's.
        /// </summary>
        public NetworkService()
        {
            ServiceManager.EventLogService.RegisterSource(EventSourceID, ((IService)this).ServiceName);

            // Raises the number of simultaneous connections allowed per remote endpoint to 24.
            ServicePointManager.DefaultConnectionLimit = 24;

            // The protocols are OR'ed in one at a time, so a runtime that rejects one of them
            // still enables the others, and flags that were already set are kept.
            ConfigureSecurityProtocol(SecurityProtocolType.Tls, "Tls 1.0");
            ConfigureSecurityProtocol(SecurityProtocolType.Tls11, "Tls 1.1");
            ConfigureSecurityProtocol(SecurityProtocolType.Tls12, "Tls 1.2");

            if (Hyena.PlatformDetection.IsLinux)
            {
                VerifyCurlInstalled();
            }
        }

        /// <summary>
        /// Only logs which transport impressions will use. Whether curl is actually used also
        /// depends on the configuration flag read by UseCurl.
        /// </summary>
        private void VerifyCurlInstalled()
        {
            _curlAvailable = Elnero.Playback.Client.Shared.Communication.Http.WhichHelper.IsProgramInstalled("curl");
            Logger.Warn(_curlAvailable
                            ? "curl found, will be used for impressions unless configured otherwise"
                            : "curl not found, will default to mono for impressions");
        }

        /// <summary>
        /// The finalizer only marks the instance as disposed. The timer is disposed only through an
        /// explicit Dispose call.
        /// </summary>
        ~NetworkService()
        {
            Dispose(false);
        }

        /// <summary>
        /// A NotSupportedException means the runtime lacks that protocol and is logged as a
        /// warning. Any other failure is logged as an error. Neither is thrown out of the
        /// constructor.
        /// </summary>
        private void ConfigureSecurityProtocol(SecurityProtocolType securityProtocolType, string protocolDescription)
        {
            try
            {
                ServicePointManager.SecurityProtocol |= securityProtocolType;
                Logger.InfoFormat("Security protocol '{0}' is supported.", protocolDescription);
            }
            catch (NotSupportedException)
            {
                Logger.WarnFormat("Security protocol '{0}' is not supported.", protocolDescription);
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("Error configuring security protocol '{0}' : {1} {2}.", protocolDescription, ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Any non-empty OverrideEndpointIP selects TCP, and an empty or absent value selects HTTP.
        /// The value is read on every call, so GetRequestProcessor and IsBehindCloudExtender always
        /// agree with the current configuration.
        /// </summary>
        private CommunicationMode CommunicationMode
        {
            get
            {
                //OverrideEndpointIP && OverrideEndpointPort should only be insretd in the config during installation if the player is connecting to the Cloud Extender
                if (!String.IsNullOrEmpty(ServiceManager.ConfigurationService.GetValue(NetworkServiceSection, NetworkServiceConfigKeys.OverrideEndpointIP)))
                {
                    return CommunicationMode.TCP;
                }

                return CommunicationMode.HTTP;
            }
        }

        public bool IsBehindCloudExtender
        {
            get { return CommunicationMode == CommunicationMode.TCP; }
        }

        /// <summary>
        /// Returns the configured interval (600 seconds by default) with up to ±15% random jitter,
        /// and gives a new value on each read. Example: base 600 with NextDouble 0.5 gives factor
        /// 0.075. An even Next flips it to -0.075, so 600 becomes 600 - 45 = 555 seconds. For 600
        /// the result always lies between 510 and 690 seconds.
        /// </summary>
        public TimeSpan CurrentCheckInInterval
        {
            get
            {
                Random rnd = new Random();
                double factor = rnd.NextDouble()*15/100;

                //Make it possitive or negative?...
                if (rnd.Next()%2 == 0)
                {
                    factor = -factor;
                }
                // A non-numeric configured value makes Convert.ToInt32 throw a FormatException.
                int checkIn = Convert.ToInt32(ServiceManager.ConfigurationService.GetValue(NetworkServiceSection, NetworkServiceConfigKeys.CheckInIntervalSeconds, "600"));
                // Convert.ToInt32 rounds the jitter to the nearest whole second, taking the even
                // neighbour on an exact .5 tie.
                checkIn += Convert.ToInt32(checkIn*factor);
                return new TimeSpan(0, 0, checkIn);
            }
        }

        private bool UseWebProxy
        {
            // Convert.ToBoolean accepts "true" or "false" in any letter case. Any other non-empty
            // string throws a FormatException.
            get { return Convert.ToBoolean(ServiceManager.ConfigurationService.GetValue(NetworkServiceSection, NetworkServiceConfigKeys.UseWebProxy, "false")); }
        }

        private string WebProxyHost
        {
            get { return ServiceManager.ConfigurationService.GetValue(NetworkServiceSection, NetworkServiceConfigKeys.WebProxyHost); }
        }

        private int WebProxyPort
        {
            // -1 is returned when no port is configured. WebProxyConfiguration receives it as it
            // stands.
            get { return Convert.ToInt32(ServiceManager.ConfigurationService.GetValue(NetworkServiceSection, NetworkServiceConfigKeys.WebProxyPort, "-1")); }
        }

        #endregion

        #region Configuration

        /// <summary>
        /// All keys in NetworkServiceConfigKeys are looked up in this section. The WCF reader
        /// quotas in GetRequestProcessor use a separate "TorroRen.Network.Wcf" section.
        /// </summary>
        private const string NetworkServiceSection = "TorroRen.Network";

        private static class NetworkServiceConfigKeys
        {
            public static readonly string DefaultEndpointUrl = "NetworkService.DefaultEndpointUrl";
            public static readonly string CheckInIntervalSeconds = "NetworkService.CheckInIntervalSeconds";
            public static readonly string OverrideEndpointIP = "NetworkService.OverrideEndpointIP";
            public static readonly string OverrideEndpointPort = "NetworkService.OverrideEndpointPort";
            public static readonly string WebProxyHost = "NetworkService.WebProxyHost";
            public static readonly string UseWebProxy = "NetworkService.UseWebProxy";
            public static readonly string WebProxyPort = "NetworkService.WebProxyPort";
            public static readonly string HttpRequestUseCurl = "NetworkService.UseCurl";
            public static readonly string HttpRequestHeadersUserAgent = "HttpRequest.Headers.UserAgent";

        }

        /// <summary>
        /// Created once in Initialise from the proxy settings as they were at that moment, so later
        /// proxy configuration changes are not picked up. It is shared by the WCF agent, curl, the
        /// HTTP helper factory and GetWebProxyConfig, and stays null until Initialise runs.
        /// </summary>
        private IWebProxyConfiguration _webProxyConfig;

        #endregion

        #region INetworkService Implementation

        #region IInitialiseService Implementation

        string IService.ServiceName { get { return "TorroRen.Network.NetworkService"; } }

        /// <summary>
        /// Must run before any check-in or HTTP call, because it creates the fields those paths
        /// dereference. It also starts the recovery timer, which at that point has no check-in
        /// thread to abort.
        /// </summary>
        void IInitialiseService.Initialise()
        {
            _networkManager = new NetworkManager();            
            _webProxyConfig = new WebProxyConfiguration(UseWebProxy, WebProxyHost, WebProxyPort, Logger);
            InitCheckInRecoveryMechanism();
        }

        #endregion

        /// <summary>
        ///     Gets the time of the last checkin in UTC time.
        /// </summary>
        public DateTime? LastCheckInUtcTime => _networkManager.GetLastCheckInUtcTime();

        /// <summary>
        ///     Gets the request processor to be used when communicating with the control panel.
        /// </summary>
        /// <returns>An request processor.</returns>
        public IRequestProcessor GetRequestProcessor()
        {
            // Returns a new processor on every call, which the caller owns and must dispose.
            // SendRequests and CheckInInternal do so with using blocks.
            IRequestProcessor requestProcessor = null;

            switch (CommunicationMode)
            {
                case CommunicationMode.HTTP:
                    // The four WCF quotas default to 16384, 4096, 8192 and 65536 bytes. A message
                    // larger than MaxReceivedMessageSize is rejected by WCF, so large check-in
                    // responses need these values raised in configuration.
                    int maxArrayLength = Convert.ToInt32(ServiceManager.ConfigurationService.GetValue("TorroRen.Network.Wcf",
                                                                                                       "BaseWcfAgent.BinaryMessageEncoding.ReaderQuotas.MaxArrayLength",
                                                                                                       "16384"));
                    int maxBytesPerRead = Convert.ToInt32(ServiceManager.ConfigurationService.GetValue("TorroRen.Network.Wcf",
                                                                                                        "BaseWcfAgent.BinaryMessageEncoding.ReaderQuotas.MaxBytesPerRead",
                                                                                                        "4096"));
                    int maxStringContentLength = Convert.ToInt32(ServiceManager.ConfigurationService.GetValue("TorroRen.Network.Wcf",
                                                                                                               "BaseWcfAgent.BinaryMessageEncoding.ReaderQuotas.MaxStringContentLength",
                                                                                                               "8192"));
                    int maxReceivedMessageSize = Convert.ToInt32(ServiceManager.ConfigurationService.GetValue("TorroRen.Network.Wcf",
                                                                                                              "BaseWcfAgent.Transport.MaxReceivedMessageSize",
                                                                                                              "65536"));

                    // The endpoint URL is lower-cased before use. A missing DefaultEndpointUrl
                    // makes ToLower throw, assuming GetValue returns null for an absent key.
                    requestProcessor = new RequestProcessorWcfAgent(
                        ServiceManager.ConfigurationService.GetValue(NetworkServiceSection, NetworkServiceConfigKeys.DefaultEndpointUrl).ToLower(),
                        maxArrayLength,
                        maxBytesPerRead,
                        maxStringContentLength,
                        maxReceivedMessageSize,
                        true,
                        _webProxyConfig);
                    break;

                case CommunicationMode.TCP:
                    string ip = ServiceManager.ConfigurationService.GetValue(NetworkServiceSection, NetworkServiceConfigKeys.OverrideEndpointIP);
                    // int.Parse throws when the port is missing or not a number, so TCP mode needs
                    // both OverrideEndpointIP and OverrideEndpointPort.
                    int port = int.Parse(ServiceManager.ConfigurationService.GetValue(NetworkServiceSection, NetworkServiceConfigKeys.OverrideEndpointPort));
                    requestProcessor = new RequestProcessorTcpAgent(ip, port);
                    break;
            }

            return requestProcessor;
        }

        #region Check In

        #region Fields

        /// <summary>
        /// Holds the latest scheduled check-in thread, which the recovery timer aborts. Manual
        /// check-ins do not set it, so the timer never interrupts them.
        /// </summary>
        private Thread _refreshThread;
        /// <summary>
        /// Stays false until the first successful check-in. It decides the first argument of
        /// CheckedInEventArgs.
        /// </summary>
        private bool _hasCheckedInAlready;
        private System.Timers.Timer _checkInTimer;

        #endregion

        /// <summary>
        /// Submits a one-shot job that runs at nextCheckIn. The check-in type is stored in the
        /// job's Data and read back when the job fires. Each scheduled run submits exactly one
        /// follow-up job in its finally block, which keeps the chain going.
        /// </summary>
        private void ScheduleCheckinJob(DateTime nextCheckIn, CheckInType checkinType)
        {
            var nextCheckInJob = new KernelJob<CheckInType>("NetworkServiceCheckIn")
                                     {
                                         Data = checkinType
                                     };
            nextCheckInJob.Run.From(nextCheckIn).Once();

            // submit the job
            Scheduling.Scheduler.SubmitJob(nextCheckInJob, job =>
            {
                var thisJob = (KernelJob<CheckInType>)job;

                ScheduledCheckIn(thisJob, thisJob.Data);
            });

            Logger.InfoFormat("Next check in scheduled (UTC [{0}])", nextCheckIn.ToUniversalTime());
        }

        /// <summary>
        /// The recovery timer's period is this many check-in intervals. Example: an interval of 600
        /// seconds with jitter gives a period of between 1530 and 2070 seconds.
        /// </summary>
        private const double _checkInRecoveryInterval = 3;
        /// <summary>
        /// The timer is replaced after every scheduled check-in. It therefore fires only when no
        /// scheduled check-in has finished within about three intervals. With AutoReset set, it
        /// keeps firing at that period until the next check-in replaces it. The _disposed check
        /// stops a check-in that finishes after Dispose from recreating the timer.
        /// </summary>
        private void InitCheckInRecoveryMechanism()
        {
            if (_disposed)
            {
                return;
            }
            if (_checkInTimer != null)
            {
                _checkInTimer.Dispose();
            }
            _checkInTimer = new System.Timers.Timer(CurrentCheckInInterval.TotalMilliseconds * _checkInRecoveryInterval);
            _checkInTimer.Elapsed += RescheduleNetworkCheckIn;
            _checkInTimer.AutoReset = true;
            _checkInTimer.Enabled = true;
        }

        /// <summary>
        /// Aborting the hung thread raises a ThreadAbortException inside ScheduledCheckIn. Its
        /// finally block then schedules a new check-in and resets this timer.
        /// </summary>
        private void RescheduleNetworkCheckIn(object sender, ElapsedEventArgs e)
        {
            _refreshThread?.Abort();
        }

        /// <summary>
        ///     Schedules the next check in attempt.
        /// </summary>
        public void SetScheduledCheckIn()
        {
            // Starts the check-in chain with an immediate Full check-in. Later runs are scheduled
            // by ScheduledCheckIn itself.
            DateTime nextCheckIn = DateTime.Now;
            ScheduleCheckinJob(nextCheckIn, CheckInType.Full);
        }

        /// <summary>
        ///     Performs a periodic check in attempt.
        /// </summary>
        private void ScheduledCheckIn(KernelJob<CheckInType> checkinJob, CheckInType type)
        {
            // The work runs on its own background thread, so the scheduler callback returns at
            // once and the recovery timer can abort a hang. The type for this run comes from the
            // job. checkInType holds the type for the next run, and only an extension failure
            // changes it from Full.
            _refreshThread = new Thread(() =>
            {
                string errorDescription = string.Empty;
                Exception exception = null;
                CheckInType checkInType = CheckInType.Full;
                Logger.InfoFormat("Checking in with server. Type is [{0}].", type);

                try
                {
                    CheckInSync(type);
                }
                catch (ThreadAbortException)
                {
                    Logger.Error("The checkin thread was aborted as it was hanging for too long. Another check in will be rescheduled.");
                }
                catch (RequestResponseException ex)
                {
                    // An extension failure makes the next run Core, which skips every extension
                    // request, so one broken extension does not keep blocking core updates. The
                    // run after a successful Core check-in goes back to Full.
                    if (ex.Type == RequestResponseType.Extension)
                    {
                        checkInType = CheckInType.Core;
                        errorDescription = "An extension caused an error checking in with the server. Check the inner exception.";
                    }
                    else
                    {
                        errorDescription = "A request/response caused an error checking in with the server. Check the inner exception.";
                    }

                    exception = ex;
                }
                catch (CheckinDisabledException)
                {
                    // A server-side disable is not recorded as an error, so exception stays null.
                    // The next Full check-in is still scheduled.
                    Logger.Info("Check-ins are disabled on the server.");
                }
                catch (CommunicationException ex)
                {
                    errorDescription = "An communication error occurred checking in with the server. Check the inner exception.";
                    exception = ex;
                }
                catch (Exception ex)
                {
                    errorDescription = "An error occurred checking in with the server";
                    exception = ex;
                }
                finally
                {
                    // Runs on every outcome: success, exception or abort. Each scheduled check-in
                    // therefore always queues one successor with a newly jittered interval and
                    // restarts the recovery timer.
                    DateTime nextCheckIn = DateTime.Now.Add(CurrentCheckInInterval);
                    ScheduleCheckinJob(nextCheckIn, checkInType);
                    InitCheckInRecoveryMechanism();

                    // Errors are logged and written to the event log only after the next check-in
                    // has been scheduled.
                    if (exception != null)
                    {
                        Logger.Error(errorDescription, exception);
                        ServiceManager.EventLogService.WriteEntry(EventSourceID, LogType.System, Level.Error, errorDescription, exception);
                    }
                }
            })
            {
                IsBackground = true
            };

            _refreshThread.Start();
        }

        /// <summary>
        ///     Performs a manual check in attempt.
        /// </summary>
        public void CheckIn()
        {
            CheckIn(CheckInType.Full);
        }

        /// <summary>
        /// A fire-and-forget manual check-in. Its failures are only logged. It does not schedule a
        /// follow-up or reset the recovery timer, and it can run alongside a scheduled check-in.
        /// </summary>
        private void CheckIn(CheckInType type)
        {
            new Thread(ts =>
            {
                try
                {
                    CheckInInternal(type);
                }
                catch (Exception ex)
                {
                    Logger.Error("An error occurred while manually checking in with the server", ex);
                }
            })
            {
                IsBackground = true
            }.Start();
        }

        /// <summary>
        /// Runs on the caller's thread and lets every exception propagate. ScheduledCheckIn relies
        /// on this to classify failures.
        /// </summary>
        public void CheckInSync(CheckInType type)
        {
            CheckInInternal(type);
        }

        #region SendRequest

        /// <summary>
        ///     Sends a request to the server and waits for a response
        /// </summary>
        /// <param name="request">The request to send.</param>
        /// <returns>The response from the server.</returns>
        public Response SendRequest(Request request)
        {
            // Enumerable.First throws an InvalidOperationException if the dispatcher produced no
            // responses.
            return Enumerable.First(SendRequests(new[] { request }));
        }

        /// <summary>
        ///     Sends the requests to the server and waits for each response.
        /// </summary>
        /// <param name="requests">The requests to send.</param>
        /// <returns>An array of responses from the server.</returns>
        public Response[] SendRequests(Request[] requests)
        {
            // Each call opens a fresh processor and dispatcher and disposes both. ToArray runs
            // inside the using blocks, so the responses are copied out before disposal.
            using (IRequestProcessor requestProcessor = GetRequestProcessor())
            {
                using (var requestDispatcher = new SynchronousRequestDispatcher(requestProcessor, ConnectorType.Player, ServiceManager.PlayerService.PlayerID))
                {
                    requestDispatcher.Add(requests);

                    return requestDispatcher.Responses.ToArray();
                }
            }
        }

        #endregion

        #region Internal Check In

        /// <summary>
        /// The steps run in this order: raise OnCheckingIn, build the requests, dispatch the
        /// responses, acknowledge, then reset the manual-update flag. An exception from any step,
        /// including an OnCheckingIn handler, is reported through OnCheckedIn and rethrown. The
        /// acknowledgement and the flag reset happen only if dispatch completed.
        /// </summary>
        private void CheckInInternal(CheckInType type)
        {
            try
            {
                RaiseOnCheckingIn();
                Stopwatch sw = Stopwatch.StartNew();
                using (IRequestProcessor requestProcessor = GetRequestProcessor())
                {
                    using (var requestDispatcher = new SynchronousRequestDispatcher(requestProcessor, ConnectorType.Player, ServiceManager.PlayerService.PlayerID))
                    {
                        PrepareRequests(requestDispatcher, type);
                        bool coreConfigurationUpdated = DispatchResponses(requestDispatcher, type);
                        SendCheckinAcknowledge(requestDispatcher);

                        if (coreConfigurationUpdated)
                        {
                            // Cleared only after responses were dispatched and the acknowledgement
                            // was attempted, so a failed check-in leaves a manual update pending
                            // for the next run.
                            ConfigurationService.ResetCoreConfigurationManualUpdateFlag();
                        }
                    }
                }

                sw.Stop();
                Logger.InfoFormat("Checked in in [{0}]ms", sw.ElapsedMilliseconds);
                RaiseOnCheckedIn();
            }
            catch (Exception e)
            {
                RaiseOnCheckedIn(e);
                throw;
            }
        }

        #region Process

        #region PrepareRequests

        /// <summary>
        /// The player request is always attached. Core and Full add the core services' requests,
        /// and only Full adds the extensions'. For any other type, only the player request is sent.
        /// </summary>
        private static void PrepareRequests(IRequestDispatcher requestDispatcher, CheckInType type)
        {
            if (requestDispatcher == null)
            {
                throw new InvalidOperationException("requestDispatcher cannot be null");
            }

            // Player
            TryAttachCoreRequest(requestDispatcher, ServiceManager.Get<PlayerService>());

            if (type == CheckInType.Core || type == CheckInType.Full)
            {
                PrepareCoreRequests(requestDispatcher);
            }

            if (type == CheckInType.Full)
            {
                PrepareExtensionRequests(requestDispatcher);
            }
        }

        /// <summary>
        /// Every service attached here needs a matching TryDispatchCoreResponse call in
        /// DispatchResponses, otherwise its response is never handed back. The first service that
        /// fails stops the rest from being attached.
        /// </summary>
        private static void PrepareCoreRequests(IRequestDispatcher requestDispatcher)
        {
            // Layout
            TryAttachCoreRequest(requestDispatcher, ServiceManager.Get<LayoutService>());

            // Playlist
            TryAttachCoreRequest(requestDispatcher, ServiceManager.Get<PlaylistService>());

            // Library
            TryAttachCoreRequest(requestDispatcher, ServiceManager.Get<LibraryService>());

            // Event Log
            TryAttachCoreRequest(requestDispatcher, ServiceManager.Get<EventLog.EventLogService>());

            // Task Service
            TryAttachCoreRequest(requestDispatcher, ServiceManager.Get<TaskService>());

            // Dynamic Content
            TryAttachCoreRequest(requestDispatcher, ServiceManager.Get<DynamicContentService>());

            // Location Awareness
            TryAttachCoreRequest(requestDispatcher, ServiceManager.Get<LocationAwarenessService>());

            // Operating Time Service            
            TryAttachCoreRequest(requestDispatcher, ServiceManager.Get<OperatingTimesService>());

            // TakeOver Message Service
            TryAttachCoreRequest(requestDispatcher, ServiceManager.Get<TakeOverService>());

            // AdServerConfiguration Service
            TryAttachCoreRequest(requestDispatcher, ServiceManager.Get<AdServerConfigurationService>());
        }

        /// <summary>
        /// Extension services that do not implement IRequestResponseService are skipped, and a null
        /// request is left out. Requests are keyed by their provider key string, which
        /// DispatchExtensionResponses later matches against each service's attribute. Any failure,
        /// including a 30-second timeout, aborts the whole check-in as an extension error.
        /// </summary>
        private static void PrepareExtensionRequests(IRequestDispatcher requestDispatcher)
        {
            foreach (IExtensionService service in ServiceManager.GetMany<IExtensionService>())
            {
                var requestResponseService = service as IRequestResponseService;

                if (requestResponseService != null)
                {
                    try
                    {
                        ExtensionRequest request = TryGetExtensionRequest(requestResponseService, TimeSpan.FromSeconds(30));
                        if (request != null)
                        {
                            requestDispatcher.Add(request.RequestResponseProviderKey.ToString(), request);
                        }
                    }
                    catch (Exception e)
                    {
                        throw new PrepareRequestException("Error preparing request", e, RequestResponseType.Extension, requestResponseService.GetType());
                    }
                }
            }
        }
        #endregion

        #region DispatchResponses

        /// <summary>
        /// Hands each core response to its service, the player's first and then in the order
        /// PrepareCoreRequests attached them, and on a Full check-in the extensions' responses.
        /// Returns whether the core configuration was updated since the flag was last reset.
        /// </summary>
        private static bool DispatchResponses(IRequestDispatcher requestDispatcher, CheckInType type)
        {
            // The player response is handled first because its SkipProcessingOfCheckIn flag
            // decides whether the rest are handed on.
            TryDispatchCoreResponse(ServiceManager.Get<PlayerService>(), () => requestDispatcher.Get<PlayerResponse>());

            // The server asked the player to skip processing this check-in: only the PlayerResponse is handed on.
            if (requestDispatcher.Get<PlayerResponse>()?.SkipProcessingOfCheckIn == true)
            {
                // Still reports the manual-update flag so that CheckInInternal can clear it. The
                // acknowledgement for this run is sent with IsFullCheckin false.
                return ConfigurationService.WasThereAManualUpdatePerformed();
            }

            if (type == CheckInType.Core || type == CheckInType.Full)
            {
                // These run one after another, and the first one that throws stops the services
                // after it from receiving their responses.
                TryDispatchCoreResponse(ServiceManager.Get<LayoutService>(), () => requestDispatcher.Get<LayoutResponse>());
                TryDispatchCoreResponse(ServiceManager.Get<PlaylistService>(), () => requestDispatcher.Get<PlaylistResponse>());
                TryDispatchCoreResponse(ServiceManager.Get<LibraryService>(), () => requestDispatcher.Get<LibraryResponse>());
                TryDispatchCoreResponse(ServiceManager.Get<EventLog.EventLogService>(), () => requestDispatcher.Get<EventLogResponse>());
                TryDispatchCoreResponse(ServiceManager.Get<TaskService>(), () => requestDispatcher.Get<TaskResponse>());
                TryDispatchCoreResponse(ServiceManager.Get<DynamicContentService>(), () => requestDispatcher.Get<DynamicContentResponse>());
                TryDispatchCoreResponse(ServiceManager.Get<LocationAwarenessService>(), () => requestDispatcher.Get<LocationAwarenessResponse>());
                TryDispatchCoreResponse(ServiceManager.Get<OperatingTimesService>(), () => requestDispatcher.Get<OperatingHoursResponse>());
                TryDispatchCoreResponse(ServiceManager.Get<TakeOverService>(), () => requestDispatcher.Get<TakeOverResponse>());
                TryDispatchCoreResponse(ServiceManager.Get<AdServerConfigurationService>(), () => requestDispatcher.Get<AdServerConfigurationResponse>());
            }

            if (type == CheckInType.Full)
            {
                DispatchExtensionResponses(requestDispatcher);
            }

            return ConfigurationService.WasThereAManualUpdatePerformed();
        }

        /// <summary>
        /// Each extension response is matched to the first service whose provider key attribute
        /// equals the response's key. If none matches, First throws, and that becomes an extension
        /// DispatchResponseException.
        /// </summary>
        private static void DispatchExtensionResponses(IRequestDispatcher requestDispatcher)
        {
            List<IRequestResponseService> requestResponseServices = ServiceManager.GetMany<IRequestResponseService>().ToList();
            foreach (ExtensionResponse extensionResponse in requestDispatcher.Responses.OfType<ExtensionResponse>())
            {
                try
                {
                    // A server error in one extension response throws before that extension's
                    // handler is queued, which aborts the remaining extension dispatch.
                    if (extensionResponse.HasError)
                    {
                        HandleResponseException(extensionResponse);
                    }

                    IRequestResponseService service = requestResponseServices.First(x => x.GetType().GetCustomAttribute<RequestResponseProviderKeyAttribute>() != null && x.GetType().GetCustomAttribute<RequestResponseProviderKeyAttribute>().RequestResponseProviderKey == extensionResponse.RequestResponseProviderKey);

                    ExtensionResponse response = extensionResponse;
                    // Extension handlers run on the thread pool, so the check-in neither waits for
                    // them nor fails because of them. Their exceptions are only logged.
                    ThreadPool.QueueUserWorkItem(ts =>
                    {
                        try
                        {
                            Stopwatch handlerStopwatch = Stopwatch.StartNew();
                            service.OnResponse(response);

                            handlerStopwatch.Stop();

                            Logger.InfoFormat("Dispatched ExtensionResponse in [{0}]ms", handlerStopwatch.ElapsedMilliseconds);
                        }
                        catch (Exception e)
                        {
                            Logger.Error("Unhandled error in extension response handler", e);
                        }
                    });
                }
                catch (Exception e)
                {
                    throw new DispatchResponseException("Error dispatching response", e, RequestResponseType.Extension, extensionResponse.GetType());
                }
            }
        }
        #endregion

        #region SendCheckInAcknowledge
        /// <summary>
        /// IsFullCheckin is true unless the server asked to skip processing. Every failure,
        /// including a NullReferenceException when no PlayerResponse is present, is logged and
        /// swallowed, so the acknowledgement can never fail a check-in.
        /// </summary>
        private static void SendCheckinAcknowledge(IRequestDispatcher requestDispatcher)
        {
            try
            {
                Logger.Info("Sending check-in acknowledge");

                PlayerResponse resp = requestDispatcher.Get<PlayerResponse>();
                var req = new PlayerCheckinAckRequest { IsFullCheckin = !resp.SkipProcessingOfCheckIn };
                requestDispatcher.Send(req);
            }
            catch (Exception e)
            {
                Logger.Error("Error while sending the checkin acknowledge", e);
            }
        }
        #endregion
        #endregion

        #region Exceptions
        /// <summary>
        /// Carries whether a core service or an extension failed. ScheduledCheckIn reads Type to
        /// choose the next check-in type. SourceType records the service type, or the response type
        /// for extension dispatch errors.
        /// </summary>
        private abstract class RequestResponseException : Exception
        {
            public RequestResponseType Type { get; private set; }
            public Type SourceType { get; private set; }

            protected RequestResponseException(string message, Exception innerException, RequestResponseType type, Type source)
                : base(message, innerException)
            {
                Type = type;
                SourceType = source;
            }
        }

        private class PrepareRequestException : RequestResponseException
        {
            public PrepareRequestException(string message, Exception innerException, RequestResponseType type, Type source)
                : base(message, innerException, type, source)
            {
            }
        }

        private class DispatchResponseException : RequestResponseException
        {
            public DispatchResponseException(string message, Exception innerException, RequestResponseType type, Type source)
                : base(message, innerException, type, source)
            {
            }
        }

        /// <summary>
        /// Within this class, this private type hides System.ServiceModel.CommunicationException.
        /// That is why TryDispatchCoreResponse catches the WCF one by its full name.
        /// </summary>
        private class CommunicationException : Exception
        {
            public CommunicationException(string message, Exception innerException)
                : base(message, innerException)
            {
            }
        }

        #endregion

        #region Types

        private enum RequestResponseType : int
        {
            Core,
            Extension
        }
        #endregion


        /// <summary>
        /// Returns only when the response carries no exception info, and otherwise always throws. A
        /// server-side CheckinDisabledException, recognised by its full type name, is raised again
        /// locally. Anything else becomes a plain Exception with the innermost message and stack
        /// trace. Example: a chain A → B → C reports C's message. An undefined ExceptionType value
        /// makes Enum.GetName return null, so the brackets print empty.
        /// </summary>
        private static void HandleResponseException(Response errorResponse)
        {
            if (errorResponse?.Exception == null)
            {
                return;
            }

            if (errorResponse.Exception.Type == typeof(CheckinDisabledException).FullName)
            {
                throw new CheckinDisabledException();
            }

            ExceptionInfo innerMostException = errorResponse.Exception;
            while (innerMostException.InnerException != null)
            {
                innerMostException = innerMostException.InnerException;
            }

            throw new Exception($"Unexpected error of type [{Enum.GetName(typeof(ExceptionType), (ExceptionType)errorResponse.ExceptionType)}] in server response ([{innerMostException.Message} - {innerMostException.StackTrace}])");
        }

        #endregion

        #endregion



        #endregion

        #region HTTP Requests

        /// <summary>
        /// Gets any HTTP headers required for requests
        /// </summary>
        public IDictionary<string, string> GetHttpRequestHeaders()
        {
            // Builds a new dictionary on every call. It is empty unless a user agent is
            // configured, in which case it holds only "user-agent".
            var headers = new Dictionary<string, string>();
            string userAgent = ServiceManager.ConfigurationService.GetValue(NetworkServiceSection, NetworkServiceConfigKeys.HttpRequestHeadersUserAgent);

            if (!String.IsNullOrEmpty(userAgent))
            {
                headers.Add("user-agent", userAgent);
            }

            return headers;
        }

        /// <summary>
        /// Sends an HTTP GET request via the C/Ex or directly, depending on what is configured.
        /// </summary>
        public HttpGetResponse SendHttpGetRequest(string url)
        {
            // Picks one of three paths, checked in this order: the TCP relay through the check-in
            // channel, curl on Linux when enabled, or HttpWebRequest with retries.
            IDictionary<string, string> headers = GetHttpRequestHeaders();

            if (ServiceManager.NetworkService.IsBehindCloudExtender)
            {
                // send it through the C/Ex
                var request = new HttpGetRequest { Url = url, Headers = headers };
                Logger.InfoFormat("Sending Http GET request to the Cloud Extender for URL {0}", url);
                // The relay's reply must be an HttpGetResponse, otherwise the cast throws an
                // InvalidCastException.
                return (HttpGetResponse)SendRequest(request);
            }

            if (Hyena.PlatformDetection.IsLinux && UseCurl)
            {
                // send it via curl
                return CurlSender.SendHttpGetRequest(url, headers, _webProxyConfig);
            }

            // StatusCode stays at its default of 0 if no attempt records a status.
            var httpGetResponse = new HttpGetResponse();

            // Always retry 5 times.
            for (int i = 0; i < 5; i++)
            {
                Logger.DebugFormat("About to send Http GET request URL '{0}'", url);
                // A new request is built on every attempt because an HttpWebRequest cannot be sent
                // a second time.
                var newWebRequest = (HttpWebRequest)WebRequest.Create(url);
                newWebRequest.Method = "GET";
                // The timeout is 300000 ms, which is five minutes per attempt.
                newWebRequest.Timeout = 300000;
                newWebRequest.KeepAlive = false;
                // Uses the configured proxy when it is valid, and otherwise the system default
                // proxy.
                newWebRequest.Proxy = GetWebProxyConfig();
                newWebRequest.FillHeaders(headers);

                try
                {
                    // GetResponse returns normally only for statuses it does not treat as errors.
                    // Error statuses arrive in the WebException handler below.
                    using (var response = newWebRequest.GetResponse())
                    {
                        var httpWebResponse = response as HttpWebResponse;
                        if (httpWebResponse != null)
                        {
                            httpGetResponse.StatusCode = httpWebResponse.StatusCode;
                            break; // Successful response, so break out of the retry loop.
                        }
                        // Falls through to the pause and the next attempt, with no status
                        // recorded.
                        Logger.Error("Request did not throw error but response was not of type HttpWebResponse");
                    }
                }
                catch (WebException ex)
                {
                    try
                    {
                        // The failed request is aborted before its error response is read.
                        newWebRequest.Abort();

                        if (ex.Response != null)
                        {
                            using (var response = ex.Response)
                            {
                                var httpResponse = response as HttpWebResponse;
                                if (httpResponse != null)
                                {
                                    // The error status is recorded right away, so it is the value
                                    // returned if every later attempt also fails.
                                    httpGetResponse.StatusCode = httpResponse.StatusCode;

                                    // The body is read, and the stop-retrying checks below are
                                    // reached, only when the response declares a character set and
                                    // has a stream. Otherwise even a 4xx response is retried.
                                    if (httpResponse.CharacterSet != null)
                                    {
                                        Encoding encoding = Encoding.GetEncoding(httpResponse.CharacterSet);
                                        using (Stream stream = httpResponse.GetResponseStream())
                                        {
                                            if (stream != null)
                                            {
                                                using (var reader = new StreamReader(stream, encoding))
                                                {
                                                    string responseText = reader.ReadToEnd();
                                                    Logger.ErrorFormat("Error calling GET request to URL '{0}'. Response status : {1}. Response : {2}", url, (int)httpGetResponse.StatusCode, responseText);

                                                    // A status of 0 is reported as 500 and ends the
                                                    // retries, so callers never see 0 from an error
                                                    // response.
                                                    if (httpResponse.StatusCode == 0)
                                                    {
                                                        Logger.Error("Returning 500 as status code because we were given a status code of 0");
                                                        httpGetResponse.StatusCode = HttpStatusCode.InternalServerError;
                                                        break; // Return the failure, but it means that we don't get the status code of zero passed back to us
                                                    }

                                                    // At this stage we will take valid results from extensions, but otherwise will still retry
                                                    // Valid responses only include status codes between 300 and 500. Anything else is considered invalid.
                                                    if (((int) httpResponse.StatusCode >= 300 && (int) httpResponse.StatusCode <= 499))
                                                    {
                                                        break;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                Logger.Error(string.Format("Error calling GET request to URL '{0}'. Response status : {1}. Response stream was null", url, (int)httpGetResponse.StatusCode));
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Logger.ErrorFormat("Error calling GET request to URL '{0}'. Character set of response is null. Response status : {3}. Exception : {1} {2}",
                                                           url,
                                                           ex.Message,
                                                           ex.StackTrace,
                                                           (int)httpGetResponse.StatusCode);
                                    }
                                }
                                else
                                {
                                    Logger.ErrorFormat("Error calling GET request to URL '{0}'. Response status : {1}. Response was not of type HttpRWebResponse as expected", url, (int)httpGetResponse.StatusCode);
                                }
                            }
                        }
                        else
                        {
                            Logger.Error("Error calling GET request to URL '" + url + "'. No response found in exception. Exception : " + ex.Message + " " + ex.StackTrace);
                        }
                    }
                    catch (Exception ex2)
                    {
                        Logger.ErrorFormat("Error calling GET request to URL '{0}'. Exception : {1} {2}", url, ex2.Message, ex2.StackTrace);
                    }
                }
                catch (Exception ex)
                {
                    Logger.ErrorFormat("Error calling GET request to URL '{0}'. Exception : {1} {2}", url, ex.Message, ex.StackTrace);
                }

                // Skipped whenever the loop breaks, so a successful or final response returns
                // without the pause.
                Thread.Sleep(1000);
            }

            // If all five attempts fail, the status from the last attempt that recorded one is
            // returned, or 0 if none did.
            Logger.DebugFormat("Done calling GET request to URL '{0}'. Response status : {1}", url, (int)httpGetResponse.StatusCode);
            return httpGetResponse;
        }

        /// <summary>
        /// Gets the Web Proxy Configuration
        /// </summary>
        public IWebProxy GetWebProxyConfig()
        {
            // An invalid proxy configuration falls back to WebRequest.DefaultWebProxy. A valid one
            // is returned as the IWebProxy itself.
            if (!_webProxyConfig.IsProxyValid())
            {
                return WebRequest.DefaultWebProxy;
            }

            IWebProxy webProxy = _webProxyConfig;

            return webProxy;
        }

        /// <summary>
        /// Gets the Http Helper Factory
        /// </summary>
        public IHttpHelperFactory GetHttpHelperFactory()
        {
            // A new factory is built on every call, with UseCurl evaluated at that moment.
            return new HttpHelperFactory(UseCurl, _webProxyConfig);
        }

        #endregion

        #region Raise events
        /// <summary>
        /// Handlers run synchronously on the check-in thread. An exception thrown by a handler
        /// fails the check-in through CheckInInternal's catch.
        /// </summary>
        private void RaiseOnCheckingIn()
        {
            if (OnCheckingIn != null)
            {
                OnCheckingIn(this, new EventArgs());
            }
        }

        /// <summary>
        /// The event is raised before the flag is set, so handlers of the first successful check-in
        /// see the first-check-in argument as true.
        /// </summary>
        private void RaiseOnCheckedIn()
        {
            RaiseOnCheckedIn(null);
            _hasCheckedInAlready = true;
        }

        private void RaiseOnCheckedIn(Exception e)
        {
            if (OnCheckedIn != null)
            {
                // The first argument stays true until a check-in has succeeded once, so failures
                // before then are also reported with true.
                OnCheckedIn(this, new CheckedInEventArgs(!_hasCheckedInAlready, e));
            }
        }

        #endregion

        #region Dispose
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Repeated calls do nothing after the first. Only an explicit call disposes the recovery
        /// timer. InitCheckInRecoveryMechanism checks _disposed, so a check-in that finishes later
        /// does not create a new timer.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            if (disposing && _checkInTimer != null)
            {
                _checkInTimer.Dispose();
            }
        }

        #endregion

    }
}
