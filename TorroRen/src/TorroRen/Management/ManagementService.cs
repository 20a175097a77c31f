/*
 * Sets up the management TCP server and passes its commands on to the player. The constructor
 * registers three event-log sources. Initialise defers server start-up until ServiceManager raises
 * OnZoneReady. The server takes its port from configuration and its command handlers from add-in
 * extension nodes. The server raises interrupt, takeover and layout-change commands; this class
 * writes an event-log entry for each and then re-raises it through its own public events. Dispose
 * stops the server if one was started.
 */
using System;
using System.Collections.Generic;
using Hyena;
using TorroRen.Library;
using TorroRen.ServiceStack;
using Mono.Addins;

namespace TorroRen.Management
{
    public class ManagementService : IInitialiseService, IService, IDisposable
    {
        #region Logging
        private static readonly Elnero.Playback.Client.Shared.Logging.ILogger _logger =
            Elnero.Playback.Client.Shared.Logging.LogManager.GetLogger
            (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        /// <summary>
        /// These IDs are fixed so that entries written later go to the sources registered in the
        /// constructor. Interrupt and takeover commands both log under InterruptEventSourceID.
        /// </summary>
        internal static readonly Guid EventSourceID = new Guid("C104FAC7-D5C7-4166-8C01-262785D8E5BC");
        internal static readonly Guid InterruptEventSourceID = new Guid("7C6CE839-7E5F-42F3-B059-1583A5CF5778");
        internal static readonly Guid LayoutChangeEventSourceID = new Guid("B0B43686-1010-44F6-BC2F-49C7654BDE6B");

        #region IService Members
        string IService.ServiceName { get { return "TorroRen.Management.ManagementService"; } }
        #endregion

        #region Constructor
        /// <summary>
        /// Registration happens here so the sources exist before any command handler calls
        /// WriteEntry.
        /// </summary>
        public ManagementService()
        {
            ServiceManager
                .EventLogService
                .RegisterSource(
                EventSourceID, 
                ((IService)this).ServiceName);

            ServiceManager
                .EventLogService
                .RegisterSource(
                InterruptEventSourceID,
                "Interrupt");

            ServiceManager
                .EventLogService
                .RegisterSource(
                LayoutChangeEventSourceID,
                "LayoutChange");
        }
        #endregion

        #region Event
        public class InterruptEvent
        {
            public InterruptState InterruptState { get; set; }
            public System.Guid BundleId { get; set; }
            public System.Guid? RequestedBundleId { get; set; }
        }
        #endregion

        public event Action<InterruptEvent> OnInterruptCommand;
        public event Action<InterruptState, string> OnTakeOverEventCommand;
        public event Action<int, int, int> OnLayoutChange;

        #region IInitialiseService Members

        /// <summary>
        /// The server is not started here; it is started only when the zone-ready event fires.
        /// </summary>
        void IInitialiseService.Initialise()
        {
            ServiceManager.OnZoneReady += InitialiseTCPServer;
        }

        #endregion

        /// <summary>
        /// Stays null unless a valid integer port is configured, which is why Dispose checks it.
        /// </summary>
        private ManagementServer _server;

        public void InitialiseTCPServer()
        {
            string portValue = ServiceManager
                .ConfigurationService
                .GetValue("TorroRen.Management",
                    "TorroRen.Management.Port",
                    String.Empty);

            int port;
            // A missing or non-integer port value means no server is created, so none of the three
            // command events is ever raised. For example, "8080" starts a server on 8080, while
            // "abc" starts none.
            if (!string.IsNullOrEmpty(portValue)
                &&
                int.TryParse(portValue, out port)) 
            {
                // The relay handlers are attached before Start, so they are in place when
                // listening begins.
                _server = new ManagementServer(GetManagementCommandsHandlers());
                _server.OnInterruptCommand += ServerOnInterruptCommand;
                _server.OnTakeOverEventCommand += ServerOnTakeOverEventCommand;
                _server.OnLayoutChange += ServerOnLayoutChange;
                _server.Start(port);
            }
        }

        private IList<IManagementCommandHandler> GetManagementCommandsHandlers()
        {
            // Every node under this path is cast to TypeExtensionNode and instantiated as
            // IManagementCommandHandler. A node of another kind makes the cast throw. The handlers
            // keep the order in which the nodes are enumerated.
            ExtensionNodeList commandHandlers = AddinManager.GetExtensionNodes("/TorroRen/Management/CommandHandlers");
            var handlers = new List<IManagementCommandHandler>();
            foreach (var handlerNode in commandHandlers)
            {
                var node = (TypeExtensionNode)handlerNode;
                var handler = (IManagementCommandHandler)node.CreateInstance(typeof (IManagementCommandHandler));
                handlers.Add(handler);
            }
            return handlers;
        }

        private void ServerOnTakeOverEventCommand(InterruptState state, string triggerCode)
        {
            ServiceManager.EventLogService.WriteEntry(
                InterruptEventSourceID, 
                Elnero.Playback.Client.Shared.EventLog.Enumerations.LogType.SplashPlayer,
                Elnero.Playback.Client.Shared.EventLog.Enumerations.Level.Information, 
                state.ToString());
            
            // Subscriber exceptions are logged and swallowed here, so they never reach the server.
            // The layout and interrupt relays have no such guard.
            try
            {
                if (OnTakeOverEventCommand != null)
                {
                    OnTakeOverEventCommand.Invoke(state, triggerCode);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Can not retrieve a valid Event-based Takeover BundleId", ex);
            }
        }

        private void ServerOnLayoutChange(int layout, int enableTransitions, int transitionDuration)
        {
            ServiceManager.EventLogService.WriteEntry(
                LayoutChangeEventSourceID,
                Elnero.Playback.Client.Shared.EventLog.Enumerations.LogType.SplashPlayer,
                Elnero.Playback.Client.Shared.EventLog.Enumerations.Level.Information,
                layout.ToString());

            // An exception thrown by a subscriber propagates back to the server's own event
            // invocation.
            if (OnLayoutChange != null)
                OnLayoutChange.Invoke(layout, enableTransitions, transitionDuration);
        }

        private void ServerOnInterruptCommand(InterruptState state, string option)
        {
            ServiceManager.EventLogService.WriteEntry(
                InterruptEventSourceID,
                Elnero.Playback.Client.Shared.EventLog.Enumerations.LogType.SplashPlayer,
                Elnero.Playback.Client.Shared.EventLog.Enumerations.Level.Information,
                state.ToString());

            // The default interrupt bundle is used unless option parses as a Guid. With a valid
            // Guid, both BundleId and RequestedBundleId become that value. With "not-a-guid", new
            // Guid throws, BundleId falls back to the default and RequestedBundleId stays null.
            var interruptBundleID = LibraryService.InterruptBundleID;
            Guid? requestedBundleID = null;
            if (!string.IsNullOrEmpty(option)) 
            {
                try
                {
                    interruptBundleID = new Guid(option);
                    requestedBundleID = interruptBundleID;
                }
                catch
                {
                    interruptBundleID = LibraryService.InterruptBundleID;
                }
            }

            if (OnInterruptCommand != null)
                OnInterruptCommand.Invoke(new InterruptEvent
                {
                    InterruptState = state,
                    BundleId = interruptBundleID,
                    RequestedBundleId = requestedBundleID
                });
        }

        #region IDisposable Members

        /// <summary>
        /// Only stops a server that was started; the event subscriptions on it are left in place.
        /// </summary>
        public void Dispose()
        {
            if (_server != null)
                _server.Stop();
        }

        #endregion
    }
}
