/*
 * Builds, starts, looks up and disposes the program's services from one static registry.
 * DefaultInitialise hooks client start, loads Mono.Addins, queues the built-in service types and
 * fetches extension nodes. Run then creates each queued type in order and starts the extensions.
 * When the client starts, a one-time pass calls DelayedInitialise on every registered service.
 * Instances are shared through the Services dictionary, and disposable ones go on a stack that
 * Shutdown empties in reverse order; all of this state is guarded by Mutex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elnero.Playback.Client.Shared.Logging;
using Mono.Addins;
using TorroRen;
using TorroRen.Configuration;
using TorroRen.Database;
using TorroRen.Download;
using TorroRen.DynamicContentRefresh;
using TorroRen.EventLog;
using TorroRen.Layout;
using TorroRen.Library;
using TorroRen.Management;
using TorroRen.Network;
using TorroRen.Player;
using TorroRen.Playlist;
using TorroRen.Tasks;
using Player.Core.Services.Deployment;

namespace TorroRen.ServiceStack
{
    public static class ServiceManager
    {
        private static readonly ILogger Logger = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Each service is stored under its ServiceName and, when that differs, also under its
        /// class name, so Values can hold one instance twice; GetMany and the bulk delayed pass
        /// both allow for that.
        /// </summary>
        private static readonly Dictionary<string, IService> Services = new Dictionary<string, IService>();
        /// <summary>
        /// Keyed by extension node path, so StartExtension starts a given node at most once.
        /// </summary>
        private static readonly Dictionary<string, IExtensionService> ExtensionServices = new Dictionary<string, IExtensionService>();
        /// <summary>
        /// Shutdown pops this stack, so services are disposed in reverse order of startup.
        /// Type-created services are pushed only if they are IDisposable; extension services are
        /// always pushed.
        /// </summary>
        private static readonly Stack<IService> DisposeServices = new Stack<IService>();
        /// <summary>
        /// Types queued by RegisterService&lt;T&gt; before Run. Run creates them in list order, so
        /// the order in RegisterDefaultServices is the start order.
        /// </summary>
        private static readonly List<Type> ServiceTypes = new List<Type>();

        /// <summary>
        /// C# locks are re-entrant, so RegisterService(IService) can take this lock again while Run
        /// already holds it on the same thread.
        /// </summary>
        private static readonly object Mutex = new object();

        private static ExtensionNodeList _extensionNodes;

        /// <summary>
        /// _initialised is set at the end of Run and switches RegisterService&lt;T&gt; from
        /// queueing to creating at once. _haveClient stays false until the bulk pass, so earlier
        /// single DelayedInitialise calls do nothing. _delayedInitialised makes the bulk pass run
        /// only once.
        /// </summary>
        private static bool _initialised, _delayedInitialised, _haveClient;
        public static bool CefNullReferenceExceptionThrown = false;
        public static bool MonoJPEGIssueFixApplied = false;

        private static void InitialiseAddins()
        {
            AddinManager.Initialize(Environment.Paths.AddinDirectory);
            AddinManager.AddinLoadError += (o, a) =>
            {
                Logger.Warn(
                    $"Unexpected error loading addin [{a.AddinId}] ({a.Message}).",
                    a.Exception);
            };

            bool isDebugAddins;

            // The "debugaddins" argument decides whether the addin registry is fully rebuilt
            // before the usual Update.
            ApplicationContext.GetArgumentBool("debugaddins", out isDebugAddins);

            if (isDebugAddins)
            {
                // A rebuild reports progress through LoggerProgressStatus, so its messages end up
                // in this class's log.
                AddinManager.Registry.Rebuild(new LoggerProgressStatus());
            }

            AddinManager.Registry.Update();
        }

        private static void RegisterAddinServices()
        {
            // This only fetches the nodes; instances are created later by StartExtensions during
            // Run.
            _extensionNodes = AddinManager.GetExtensionNodes("/TorroRen/ServiceManager/Service");
        }

        private static void StartExtensions()
        {
            // The null check covers Run being called without RegisterAddinServices having run
            // first.
            if (_extensionNodes != null)
            {
                foreach (TypeExtensionNode node in _extensionNodes)
                {
                    StartExtension(node);
                }
            }
        }

        /// <summary>
        /// Steps run in this order: create, Initialise, register, delayed initialise (a no-op
        /// before client start), raise OnServiceStarted, then record the path and push for
        /// disposal. The path is recorded only if every step succeeds. Failures are logged as
        /// warnings and never rethrown.
        /// </summary>
        private static void StartExtension(TypeExtensionNode node)
        {
            if (ExtensionServices.ContainsKey(node.Path)) return;

            IExtensionService service = null;

            try
            {
                service = (IExtensionService)node.CreateInstance(typeof(IExtensionService));
                service.Initialise();

                RegisterService(service);

                Logger.DebugFormat("Extension service initialised [{0}]", service.ServiceName);

                DelayedInitialise(service);

                RaiseOnServiceStarted(service);

                ExtensionServices.Add(node.Path, service);
                DisposeServices.Push(service);
            }
            catch (Exception ex)
            {
                // service is still null only when CreateInstance failed, so the node path stands
                // in as the name in the message.
                Logger.Warn(string.Format("Error initialising extension service [{0}]", service == null ? node.Path : service.ServiceName), ex);
            }
        }

        public static event EventHandler OnStarting;

        public static event EventHandler OnStarted;

        public static event Action OnZoneReady;

        public static event ServiceStartedHandler OnServiceStarted;

        public static event ServiceInitializedHandler OnServiceInitialized;

        private static void Initialise()
        {
            // Subscribing here lets the bulk delayed initialisation run when the client starts.
            Application.ClientStarted += OnClientStarted;
        }

        /// <summary>
        /// These calls come from DefaultInitialise before Run, so _initialised is false and they
        /// only queue the types. The list order is the start order.
        /// </summary>
        private static void RegisterDefaultServices()
        {
            RegisterService<DatabaseService>();
            RegisterService<EventLogService>();
            RegisterService<ConfigurationService>();
            RegisterService<PlayerService>();
            RegisterService<NetworkService>();
            RegisterService<DownloadService>();
            RegisterService<TorroRen.ForwardAndStore.ForwardAndStoreService>();
            RegisterService<DynamicContentRefreshService>();
            RegisterService<ManagementService>();
            RegisterService<global::Player.Core.Services.OperatingHours.OperatingTimesService>();
            RegisterService<LayoutService>();
            RegisterService<PlaylistService>();
            RegisterService<global::Player.Core.Services.EmergencyMessage.EmergencyMessageService>();
            RegisterService<global::Player.Core.Services.TakeOverMessage.TakeOverService>();
            RegisterService<LibraryService>();
            RegisterService<TaskService>();
            RegisterService<DeploymentService>();
            RegisterService<global::Player.Core.Services.AdServerConfigurations.AdServerConfigurationService>();
        }

        /// <summary>
        /// Must run before Run, because Run consumes the queued types and the extension nodes
        /// prepared here.
        /// </summary>
        public static void DefaultInitialise()
        {
            Initialise();

            InitialiseAddins();

            RegisterDefaultServices();

            RegisterAddinServices();
        }

        private static void OnClientStarted(Client client)
        {
            // The bulk delayed pass runs first. CheckForAddinIssues can then restart the
            // application, in which case the MonoJPEGIssueFixApplied check is never reached.
            DelayedInitialise();

            CheckForAddinIssues();


            if (MonoJPEGIssueFixApplied)
            { 
                Application.Restart();
            }
        }

        public static void Run()
        {
            // Handlers of OnStarting and OnStarted run while Mutex is held.
            lock (Mutex)
            {
                Logger.InfoFormat("Running TorroRen [{0}]", Application.APIVersion);
                RaiseOnStarting();

                foreach (var serviceType in ServiceTypes)
                {
                    // A required service that fails rethrows here, leaving Run before the
                    // remaining types, the extensions and _initialised.
                    RegisterService(serviceType);
                }

                StartExtensions();

                _initialised = true;

                Logger.Info("All services are started");

                RaiseOnStarted();
            }
        }

        public static void Shutdown()
        {
            lock (Mutex)
            {
                // The loop drains the whole stack. Each dispose error is logged and the loop moves
                // on to the next service.
                while (DisposeServices.Count > 0)
                {
                    var service = DisposeServices.Pop();

                    try
                    {
                        Logger.DebugFormat("Disposing service [{0}]", service.ServiceName);
                        ((IDisposable)service).Dispose();
                        Logger.DebugFormat("Service disposed [{0}]", service.ServiceName);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("Error disposing service [" + service.ServiceName + "]", ex);
                    }
                }

                Services.Clear();

                Logger.Info("All services disposed. Goodbye.");
            }
        }

        public static void RunAfterZoneReady()
        {
            // Raised synchronously on the caller's thread, without taking Mutex.
            OnZoneReady?.Invoke();
        }

        /// <summary>
        /// Creates the instance, adds it, raises OnServiceStarted, pushes it if disposable, then
        /// calls Initialise for IInitialiseService types and raises OnServiceInitialized. Returns
        /// the service, or null after a logged failure.
        /// </summary>
        private static IService RegisterService(Type type)
        {
            IService service = null;

            try
            {
                service = (IService)Activator.CreateInstance(type);
                RegisterService(service);

                RaiseOnServiceStarted(service);

                if (service is IDisposable)
                {
                    DisposeServices.Push(service);
                }

                if (service is IInitialiseService)
                {
                    ((IInitialiseService)service).Initialise();
                    Logger.DebugFormat("Service initialised [{0}]", service.ServiceName);
                    RaiseOnServiceInitialized(service);
                }

                return service;
            }
            catch (Exception ex)
            {
                var serviceName = service == null
                    ? type.ToString()
                    : service.ServiceName;

                // Only IRequiredService types rethrow; every other failure is downgraded to a
                // warning and yields null.
                if (typeof(IRequiredService).IsAssignableFrom(type))
                {
                    Logger.Error("Error initialising required service [" + serviceName + "]", ex);
                    throw;
                }

                Logger.Warn("Error initialising service [" + serviceName + "]", ex);

                return null;
            }
        }

        private static void DelayedInitialise()
        {
            lock (Mutex)
            {
                if (!_delayedInitialised)
                {
                    _haveClient = true;

                    var initialised = new Dictionary<string, object>();

                    // ToList copies the values first, so services added during the loop do not
                    // break the enumeration.
                    foreach (var service in Services.Values.ToList())
                    {
                        // A service stored under both ServiceName "X" and class name "XService"
                        // appears twice in Values; the first visit runs it and adds "X", so the
                        // second visit is skipped.
                        if (!initialised.ContainsKey(service.ServiceName))
                        {
                            DelayedInitialise(service);
                            initialised.Add(service.ServiceName, null);
                        }
                    }

                    _delayedInitialised = true;
                }
            }
        }

        private static void DelayedInitialise(IService service)
        {
            if (service == null) return;

            // An empty ServiceName falls back to the full type name, for log messages only.
            var serviceName = string.IsNullOrEmpty(service.ServiceName)
                ? service.GetType().ToString()
                : service.ServiceName;

            try
            {
                // Before the bulk pass sets _haveClient, nothing runs here, so extension services
                // started during Run get their delayed initialisation in that pass instead.
                if (_haveClient && service is IDelayedInitialiseService)
                {
                    Logger.DebugFormat("Delayed initialising service [{0}]", serviceName);
                    ((IDelayedInitialiseService)service).DelayedInitialise();
                }
            }
            catch (Exception ex)
            {
                if (service is IRequiredService)
                {
                    Logger.Error("Error initialising required service [" + serviceName + "]", ex);
                    // When reached from OnClientStarted, this exception propagates out of the
                    // ClientStarted handler.
                    throw;
                }

                Logger.Warn("Error initialising service [" + serviceName + "]", ex);
            }
        }

        private static void RegisterService(IService service)
        {
            lock (Mutex)
            {
                Add(service);
            }
        }

        private static void CheckForAddinIssues()
        {
            // Non-Unix platforms skip the check entirely.
            if (System.Environment.OSVersion.Platform != System.PlatformID.Unix) return;

            // On Unix, nothing happens when the IO directory provider's ToString is
            // "TorroRen.IO.Unix.Directory" and CefNullReferenceExceptionThrown is false. Otherwise
            // the addin directory is deleted recursively and the application restarts, with a
            // warning logged only when the provider string differs.
            if (Elnero.Playback.Client.Shared.IO.Provider.Directory.ToString() == "TorroRen.IO.Unix.Directory" && !CefNullReferenceExceptionThrown) return;

            if (Elnero.Playback.Client.Shared.IO.Provider.Directory.ToString() != "TorroRen.IO.Unix.Directory")
            {
                Logger.Warn("The Provider is not in correct state. The Player will be restarted.");
            }

            Elnero.Playback.Client.Shared.IO.Directory.Delete(Environment.Paths.AddinDirectory, true);
            Application.Restart();
        }

        /// <summary>
        /// Before Run this only queues T. After Run, T is created and added at once, with no
        /// OnServiceStarted event, no disposal push and no Initialise call.
        /// </summary>
        public static void RegisterService<T>() where T : IService
        {
            lock (Mutex)
            {
                if (_initialised)
                {
                    RegisterService(Activator.CreateInstance<T>());
                    return;
                }

                ServiceTypes.Add(typeof(T));
            }
        }

        /// <summary>
        /// Each of these properties looks a service up by its class name through Get&lt;T&gt;,
        /// which works because Add also registers services under their class name.
        /// </summary>
        public static DatabaseService DatabaseService { get { return Get<DatabaseService>(); } }

        public static ConfigurationService ConfigurationService { get { return Get<ConfigurationService>(); } }

        public static EventLogService EventLogService { get { return Get<EventLogService>(); } }

        public static LibraryService LibraryService { get { return Get<LibraryService>(); } }

        public static NetworkService NetworkService { get { return Get<NetworkService>(); } }

        internal static PlayerService PlayerService { get { return Get<PlayerService>(); } }

        public static PlaylistService PlaylistService { get { return Get<PlaylistService>(); } }

        public static DownloadService DownloadService { get { return Get<DownloadService>(); } }

        internal static TaskService TaskService { get { return Get<TaskService>(); } }

        public static ManagementService ManagementService { get { return Get<ManagementService>(); } }

        public static global::Player.Core.Services.TakeOverMessage.TakeOverService TakeOverService { get { return Get<global::Player.Core.Services.TakeOverMessage.TakeOverService>(); } }

        public static global::Player.Core.Services.EmergencyMessage.EmergencyMessageService EmergencyMessageService { get { return Get<global::Player.Core.Services.EmergencyMessage.EmergencyMessageService>(); } }

        public static TorroRen.ForwardAndStore.ForwardAndStoreService ForwardAndStoreService { get { return Get<TorroRen.ForwardAndStore.ForwardAndStoreService>(); } }

        public static DynamicContentRefreshService DynamicContentRefreshService { get { return Get<DynamicContentRefreshService>(); } }

        public static IService Get(string serviceName)
        {
            // Returns null when no service is registered under that name.
            if (Services.ContainsKey(serviceName))
            {
                return Services[serviceName];
            }

            return null;
        }

        public static T Get<T>() where T : class, IService
        {
            var type = typeof(T);
            // Looks the service up by T's simple class name.
            var service = Get(type.Name) as T;

            //lazy loading scenario
            if (service == null && typeof(IRegisterOnDemandService).IsAssignableFrom(type))
            {
                // Lazy path: a missing IRegisterOnDemandService is created and initialised through
                // RegisterService(Type), which returns null on a non-required failure.
                return RegisterService(type) as T;
            }

            return service;
        }

        internal static IEnumerable<T> GetMany<T>() where T : class
        {
            // Because this is an iterator, the lock is held from the first MoveNext until
            // enumeration ends or the enumerator is disposed. Distinct removes the double entries
            // that Add creates.
            lock (Mutex)
            {
                foreach (var service in Services.Values.Distinct())
                {
                    if (typeof(T).IsAssignableFrom(service.GetType()))
                    {
                        yield return service as T;
                    }
                }
            }
        }

        private static void Add(IService service)
        {
            // If ServiceName is already taken, the whole call is ignored and the class name is not
            // added either.
            if (!Services.ContainsKey(service.ServiceName))
            {
                Services.Add(service.ServiceName, service);
                var typeName = service.GetType().Name;

                if (typeName != service.ServiceName)
                {
                    // Example: ServiceName "Playlist" with class PlaylistService gives keys
                    // "Playlist" and "PlaylistService". If the class name is already a key,
                    // Dictionary.Add throws ArgumentException.
                    Services.Add(typeName, service);
                }
            }
        }

        private static void RaiseOnStarting()
        {
            OnStarting?.Invoke(null, EventArgs.Empty);
        }

        private static void RaiseOnStarted()
        {
            OnStarted?.Invoke(null, EventArgs.Empty);
        }

        private static void RaiseOnServiceStarted(IService service)
        {
            OnServiceStarted?.Invoke(new ServiceStartedArgs(service));
        }

        private static void RaiseOnServiceInitialized(IService service)
        {
            OnServiceInitialized?.Invoke(new ServiceInitializedArgs(service));
        }

        /// <summary>
        /// Progress sink for addin registry rebuilds: it never cancels, forwards log text, errors
        /// and warnings to Logger, and ignores messages and progress.
        /// </summary>
        private class LoggerProgressStatus : IProgressStatus
        {
            public void Cancel()
            {
            }

            public bool IsCanceled
            {
                get { return false; }
            }

            public void Log(string msg)
            {
                Logger.Debug(msg);
            }

            public int LogLevel
            {
                get { return 2; }
            }

            public void ReportError(string message, System.Exception exception)
            {
                Logger.Error(message, exception);
            }

            public void ReportWarning(string message)
            {
                Logger.Warn(message);
            }

            public void SetMessage(string msg)
            {
            }

            public void SetProgress(double progress)
            {
            }
        }
    }

    /// <summary>
    /// Payload of OnServiceStarted. For type-created services it is raised after registration but
    /// before Initialise.
    /// </summary>
    public class ServiceStartedArgs : EventArgs
    {
        IService service;
        public ServiceStartedArgs(IService theService) 
        {
            service = theService;
        }

        public IService Service
        {
            get { return service; }
        }
    }

    /// <summary>
    /// Payload of OnServiceInitialized, raised only after IInitialiseService.Initialise returns
    /// without throwing.
    /// </summary>
    public class ServiceInitializedArgs : EventArgs
    {
        IService service;
        public ServiceInitializedArgs(IService theService)
        {
            service = theService;
        }

        public IService Service
        {
            get { return service; }
        }
    }
}
