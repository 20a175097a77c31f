/*
 * Core of the zone presenter: it builds a zone's playback settings, runs the zone as master or
 * slave, switches roles and routes interrupts, view events and playlist generation. Under player
 * sync, zones in one group elect a single master over UDP broadcasts: masters compare heartbeats,
 * slaves send acknowledgements and promote themselves when heartbeats or play commands stop. Role
 * state lives in _masterStuff or _slaveStuff, built by InitializeAsMaster or InitializeAsSlave and
 * cleared by Stop; role switches, message handling and clock-timer setup are serialized on
 * _masterSlaveSwitchLock. Take-over, emergency and management interrupts pass through
 * OnInterruptCommand to the media interrupter, and completion events start the next play or repeat
 * an interrupt.
 */
namespace TorroRen.GUI.Presenters
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Timers;
    using Elnero.Playback.Client.Shared.Collections;
    using Elnero.Playback.Client.Shared.Enumerations;
    using Elnero.Playback.Client.Shared.EventLog.Enumerations;
    using Elnero.Playback.Client.Shared.Programmatic.AdProviders;
    using Elnero.Playback.Client.Shared.Timers;
    using global::Elnero.Playback.Shared.Clock;
    using TorroRen.Client.Playlists;
    using TorroRen.Client.Sync;
    using TorroRen.EventLog;
    using TorroRen.GUI.Controls;
    using TorroRen.GUI.SimpleWinForms;
    using TorroRen.GUI.Utilities;
    using TorroRen.GUI.Views;
    using TorroRen.Layout;
    using TorroRen.Library;
    using TorroRen.Management;
    using TorroRen.Playlist;
    using TorroRen.Playlist.Interfaces;
    using TorroRen.Playlist.Models;
    using TorroRen.ServiceStack;
    using global::Player.Core.Services.AdServerConfigurations;
    using global::Player.Core.Services.EmergencyMessage.Models;
    using global::Player.Core.Services.TakeOverMessage.Models;
    using Level = Elnero.Playback.Client.Shared.EventLog.Enumerations.Level;
    using IZone = TorroRen.GUI.Views.IZone;
    using Zone = TorroRen.GUI.SimpleWinForms.Zone;

    public partial class ZonePresenter : BasePresenter
    {
        #region Constants and Fields

        /// <summary>
        /// Shared playlist: the queue thread reads it, the generation thread fills it and slave
        /// queue commands search it, each from a different thread.
        /// </summary>
        private Elnero.Playback.Client.Shared.Collections.ThreadSafeList<ISpot> _playlist = new Elnero.Playback.Client.Shared.Collections.ThreadSafeList<ISpot>();
        /// <summary>
        /// Listens for group broadcasts; created only under player sync.
        /// </summary>
        private readonly UdpClient _udpReceiver;
        /// <summary>
        /// Set by the generation thread when a playlist is ready; GeneratePlaylist waits on it,
        /// including callers that did not start the thread.
        /// </summary>
        private readonly ManualResetEvent _playlistGenerationNotifier = new ManualResetEvent(false);
        /// <summary>
        /// Serializes HandleNextSpotQueueing so queue-next is signaled at most once per execution.
        /// </summary>
        private readonly object _queueMutex = new object();

        /// <summary>
        /// Last message GUID seen per SyncEvent, used to drop repeated copies of one broadcast; it
        /// is only touched inside ProcessMessage under _masterSlaveSwitchLock.
        /// </summary>
        private readonly Dictionary<SyncEvent, string> _lastReceivedMessageIDs = new Dictionary<SyncEvent, string>();
        /// <summary>
        /// Held during role switches, role setup, message processing and clock-timer setup. Monitor
        /// is re-entrant, so Start can take it again from inside SwitchToMaster or SwitchToSlave.
        /// </summary>
        private readonly object _masterSlaveSwitchLock = new object();

        /// <summary>
        /// Guards _playing and the check-then-signal in LetPlayBeginIfNotPlaying.
        /// </summary>
        private readonly object _playingMutex = new object();
        /// <summary>
        /// Only a caller that gets this without waiting starts a generation thread.
        /// </summary>
        private readonly object _threadPlaylistMutex = new object();

        private readonly Thread _receiveThread;
        private readonly IDesignSelector _designSelector;
        private readonly int _udpPort;
        private readonly PlaylistService _playlistService;
        private readonly ForwardAndStore.ForwardAndStoreService _forwardAndStoreService;
        private readonly bool _enablePlayerSync;
        private readonly bool _enableClockSync;
        private MasterSlaveState _masterSlaveState;
        private readonly string _synchronizationGroupName;
        private MasterStuff _masterStuff;
        private SlaveStuff _slaveStuff;
        private ZoneState _state = ZoneState.Stopped;
        private readonly object _isInterruptedLock = new object();
        /// <summary>
        /// Default spot requested with int.MaxValue seconds; it plays for Interactive interrupts
        /// and is the blank spot when a TCP interrupt has no design.
        /// </summary>
        private readonly ISpot _eternalDefaultSpot;
        private Thread _threadPlaylist;
        /// <summary>
        /// Serializes the play thread's play step, interrupts and completion handling, so an
        /// interrupt cannot change the view in the middle of a play switch.
        /// </summary>
        private object _designChangeLock = new object();
        /// <summary>
        /// Set on the first Start and exposed as Created for callers waiting for the zone to run.
        /// </summary>
        private readonly ManualResetEvent _syncEventCreated = new ManualResetEvent(false);
        private bool _playing;


        /// <summary>
        /// Date Time format for the last check in timestamp.
        /// We force the use of the invariant culture to always produce the same format.
        /// </summary>
        private const string FormatLastCheckinDateTime = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// Broadcast udp messages are delimited with this character
        /// </summary>
        private const string BroadcastMessageDelimiter = "|";

        /// <summary>
        /// Splash player event id
        /// </summary>
        private static readonly Guid EventSourceID = new Guid("042e9f65-c663-483d-a44c-4d5890e5e1dd");

        /// <summary>
        /// Playback issue event id
        /// </summary>
        private static readonly Guid PlaybackIssueEventSourceID = new Guid("ae64a378-fbae-448e-8b6f-051e619437ad");
        /// <summary>
        /// True while an interrupt holds the zone; slaves then ignore Queue and Play commands and
        /// heartbeat expiry. Guarded by _isInterruptedLock.
        /// </summary>
        private bool _isInterrupted;
        /// <summary>
        /// Set between HandleExternalPause and HandleExternalResume; a Play command in that span is
        /// remembered in _receivedPlayWhenFrozen and replayed on resume.
        /// </summary>
        private bool _isPausedByFullScreenZone;
        private bool _receivedPlayWhenFrozen;
        /// <summary>
        /// False only when player sync is on and the creator did not allow this zone to be master;
        /// SwitchToMaster then sends it back to SwitchToSlave.
        /// </summary>
        private readonly bool _canBeMaster;
        private readonly bool _canGoFullscreen;
        private readonly object _masterSlaveDictionaryMutex = new object();
        /// <summary>
        /// First frame-sync port: 0 means every video uses port 0, any other value gives masters
        /// five consecutive ports.
        /// </summary>
        private readonly int _baseExecutionUdpSyncPort;
        private readonly Elnero.Quividi.Quividi.QuividiProxy _quividiProxy;
        /// <summary>
        /// When the setting is "1", logs one debug line per spot with its estimated start time.
        /// </summary>
        private bool _logExpectedPlayTimes = false;
        private IMediaInterrupter _mediaInterrupter;

        #endregion

        /// <summary>
        /// Initializes static members of the <see cref="ZonePresenter"/> class.
        /// </summary>
        static ZonePresenter()
        {
            // Registers both event sources once per process, before any instance writes entries to
            // them.
            ServiceManager.EventLogService.RegisterSource(EventSourceID, "ZonePresenter");
            ServiceManager.EventLogService.RegisterSource(PlaybackIssueEventSourceID, "Playback Issue");
        }

        /// <summary>
        /// Reads network and logging settings, chooses the starting role and subscribes to view and
        /// service events. A zone with synchronization starts as slave and becomes master only when
        /// no master is heard; a zone without it is master at once. With player sync the receive
        /// socket and its thread are created here.
        /// </summary>
        public ZonePresenter(IView presenterView, int frameSynchPortRangeStart, bool canGoFullscreen, bool canBeMaster, Dictionary<string, string> attributes)
            : base(presenterView)
        {
            _canGoFullscreen = canGoFullscreen;
           
            _playlistService = ServiceManager.PlaylistService;
            _forwardAndStoreService = ServiceManager.ForwardAndStoreService;
            _designSelector = _playlistService.GetDesignSelector(View.ZoneID);
            _quividiProxy = new Elnero.Quividi.Quividi.QuividiProxy(attributes, null, null);
            _eternalDefaultSpot = _playlistService.GetDefaultSpot(int.MaxValue, View.OriginalSize);
            // Port and repeat count default to 15000 and 5; the repeat count is a static on
            // MasterStuff and so is shared by every zone.
            _udpPort = int.Parse(ServiceManager.ConfigurationService.GetValue("TorroRen.Network", "NetworkService.PlayerSyncPort", "15000"));
            MasterStuff.UdpSpamCount = int.Parse(ServiceManager.ConfigurationService.GetValue("TorroRen.Network", "NetworkService.UdpRepeatCount", "5"));
            _baseExecutionUdpSyncPort = frameSynchPortRangeStart;
            _logExpectedPlayTimes = (ServiceManager.ConfigurationService
                .GetValue("TorroRen.GUI.Controls", "ZonePresenter.LogExpectedPlayTimes", "0")
                .Trim() == "1");

            var zone = presenterView as Zone;
            if (zone != null)
            {
                _enablePlayerSync = zone.EnableSynchronization;
                // A zone without synchronization can always be master, since it has no group to
                // yield to.
                _canBeMaster = canBeMaster || !zone.EnableSynchronization;
                _enableClockSync = zone.EnableClockSynchronization;
                if (_enablePlayerSync)
                {
                    _synchronizationGroupName = zone.SynchronizationGroupName;
                    MasterSlaveState = MasterSlaveState.Slave;
                }
                else
                {
                    MasterSlaveState = MasterSlaveState.Master;
                }
            }

            // Clock sync is switched off whenever player sync is on, whatever the zone requested.
            if(_enablePlayerSync)
                _enableClockSync = false;
            Logger.Debug("Sync - ZonePresenter Constructor for ZoneID: " + View.ZoneID + ". EnabledPlayerSync: " + _enablePlayerSync + ", udp port: " + _udpPort + ", SynchronizationGroupName: "+ _synchronizationGroupName);
            State = ZoneState.Stopped;


            presenterView.OnLoaded += presenterView_OnLoaded;
            presenterView.OnStarted += presenterView_OnStarted;
            presenterView.OnStopped += presenterView_OnStopped;
            ServiceManager.ManagementService.OnInterruptCommand += ManagementService_OnInterruptCommand;
            ServiceManager.TakeOverService.OnRunTakeOver += TakeOverService_OnRunTakeOver;
            ServiceManager.TakeOverService.OnPrepareTakeOver += TakeOverService_OnPrepareTakeOver;
            ServiceManager.EmergencyMessageService.OnRunEmergency += EmergencyService_OnRunEmergency;
            ServiceManager.EmergencyMessageService.OnPrepareEmergency += EmergencyService_OnPrepareEmergency;

            if (_enablePlayerSync)
            {
                _udpReceiver = new UdpClient();
                // Address reuse lets several zones or processes on the machine bind the same
                // broadcast port; each one receives every datagram and filters by group name.
                _udpReceiver.Client.ExclusiveAddressUse = false;
                _udpReceiver.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                var localEp = new IPEndPoint(IPAddress.Any, _udpPort);
                _udpReceiver.Client.Bind(localEp);

                // Receiving runs on a background thread at above-normal priority; the loop ends
                // when Dispose closes the socket.
                _receiveThread = new Thread(ReceiveData) { IsBackground = true, Priority = ThreadPriority.AboveNormal };
                _receiveThread.Start();
            }
        }

        #region Properties

        /// <summary>
        /// Locked because the play thread, the queue thread, the clock-timer setup and Stop all
        /// read or write it.
        /// </summary>
        private bool Playing
        {
            get
            {
                lock (_playingMutex)
                {
                    return _playing;
                }
            }

            set
            {
                lock (_playingMutex)
                {

                    _playing = value;
                }
            }
        }

        /// <summary>
        /// Read without a lock from several threads; loops end once it leaves Running, and the
        /// setter logs every transition.
        /// </summary>
        private ZoneState State
        {
            get
            {
                return _state;
            }
            set
            {
                Logger.DebugFormat("Zone state transition from [{0}] to [{1}] ([{2}])", _state.ToString(), value.ToString(), this.View.ZoneID);
                _state = value;
            }
        }

        /// <summary>
        /// True when a spot with higher priority than layout is running.
        /// </summary>
        public bool InterruptMode { get { return _mediaInterrupter.InterruptMode; } }

        /// <summary>
        /// Execution that is currently playing (which is also the InterruptExecution in interrupt mode)
        /// </summary>
        public IExecution CurrentExecution {
            get
            {
                return InterruptMode ? _mediaInterrupter.InterruptExecution : this.View.PlayingNowExecution;
            }
        }

        private MasterSlaveState MasterSlaveState
        {
            get
            {
                return _masterSlaveState;
            }
            // Each change is also reported to the layout service when one is registered.
            set
            {
                _masterSlaveState = value;
                var layoutService = ServiceManager.Get<LayoutService>();
                if (layoutService != null)
                {
                    layoutService.SetZoneMasterSlaveState(View.ZoneID, value);
                }
            }
        }

        internal WaitHandle Created
        {
            get { return _syncEventCreated; }
        }

        /// <summary>
        /// Human readable name of the presenter. The name is not the presenter type.
        /// </summary>
        public override string PresenterName
        {
            get
            {
                return "ZonePresenter";
            }
        }

        /// <summary>
        /// Read from configuration on every access, default 0, and passed to the programmatic spots
        /// built here.
        /// </summary>
        private int SpotDurationReductionMs
        {
            get
            {
                return Convert.ToInt32(ServiceManager.ConfigurationService.GetValue("TorroRen.Playlist", "PlaylistService.SpotDurationReductionMs", "0"));
            }
        }

        private IZone View
        {
            get { return (IZone)base.View; }
        }

        #endregion

        /// <summary>
        /// Called while another zone plays full screen. It stops the master watch timer, the
        /// clock-sync timer and the slave's play-expiry timer so none of them fires during the
        /// pause, then sets the pause flag so Play commands are deferred. Each stop has its own
        /// try, so one failure leaves the others stopped.
        /// </summary>
        public void HandleExternalPause()
        {
            try
            {
               _masterStuff?.playExpiredTimer?.Stop();
            }
            catch (Exception e)
            {
                var zoneId = View != null ? View.ZoneID.ToString() : "";
                Logger.Error($"Error while pausing timeout timers in HandleExternalResume for zone {zoneId}", e);
            }
            
            try
            {
                _masterStuff?.clockSyncTimer?.Stop();
            }
            catch (Exception e)
            {
                var zoneId = View != null ? View.ZoneID.ToString() : "";
                Logger.Error($"Error while pausing clock sync timer in HandleExternalResume for zone {zoneId}", e);
            }

            try
            {
                _slaveStuff?.masterPlayExpiredTimer?.Stop();
            }
            catch (Exception e)
            {
                var zoneId = View != null ? View.ZoneID.ToString() : "";
                Logger.Error($"Error while pausing timeout timers in HandleExternalResume for zone {zoneId}", e);
            }
            
            lock (_isInterruptedLock)
            {
                _isPausedByFullScreenZone = true;
            }
        }

        /// <summary>
        /// Restarts the timers stopped by HandleExternalPause (the slave's play-expiry timer only
        /// if this zone may be master) and clears the pause. If a Play command arrived during the
        /// pause, the queued slave execution plays now.
        /// </summary>
        public void HandleExternalResume()
        {
            var zoneId =  View?.ZoneID.ToString() ?? "";
            try
            {
                _masterStuff?.playExpiredTimer?.Start();
            }
            catch (Exception e)
            {
                Logger.Error($"Error while restarting timeout timers in HandleExternalResume for zone {zoneId}", e);
            }
            try
            {
                _masterStuff?.clockSyncTimer?.Start();
            }
            catch (Exception e)
            {
                Logger.Error($"Error while restarting clock sync timers in HandleExternalResume for zone {zoneId}", e);
            }
           
            try
            {
                if (_slaveStuff?.masterPlayExpiredTimer != null && _canBeMaster)
                {
                    _slaveStuff.masterPlayExpiredTimer.Start();
                }
            }
            catch (Exception e)
            {
                Logger.Error($"Error while restarting timeout timers in HandleExternalResume for zone {zoneId}", e);
            }
            
            lock (_isInterruptedLock)
            {
                _isPausedByFullScreenZone = false;
                if (_receivedPlayWhenFrozen)
                {
                    if (_slaveStuff != null)
                    {
                        Slave_Play("Sync resume after fullscreen - ");
                    }
                    Logger.Debug($"Repeated play message which was suspended during fullscreen {zoneId}");
                }
                _receivedPlayWhenFrozen = false;
            }
        }

        #region Streaming Message Handling

        /// <summary>
        /// Receive loop on the background thread. Each non-empty datagram is decoded as ASCII and
        /// processed on this thread, so the next one waits until the current message is handled.
        /// Any exception, including the socket being closed by Dispose, ends the loop silently.
        /// </summary>
        private void ReceiveData()
        {
            try
            {
                var endPoint = new IPEndPoint(IPAddress.Broadcast, _udpPort);
                while (true)
                {
                    var receivedBytes = _udpReceiver.Receive(ref endPoint);
                    if (receivedBytes.Length != 0)
                    {
                        var receivedMessage = Encoding.ASCII.GetString(receivedBytes);
                        ProcessMessage(receivedMessage);
                    }
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Parses a broadcast and dispatches it by role. It waits at most 60 s for
        /// _masterSlaveSwitchLock, drops the message if it cannot get the lock, and ignores
        /// messages while the zone is not running. Field 1 holds the group name and message GUID
        /// and field 2 the numeric SyncEvent. Only the zone's own group, compared without case, is
        /// handled, and a GUID equal to the last one seen for that event is dropped, so the
        /// repeated copies of one broadcast run once. Parse errors are logged at debug level.
        /// </summary>
        private void ProcessMessage(string messageReceived)
        {
            if (Monitor.TryEnter(_masterSlaveSwitchLock, 60000)) //Try for 1 minute only, otherwise ignore message.
            {
                try
                {
                    if (_state != ZoneState.Running)
                    {
                        Logger.Debug("Sync - MessageCallback - Zone is not Running, ignoring message.");
                        return;
                    }

                    string[] splitMessage = messageReceived.Split(BroadcastMessageDelimiter.ToCharArray());
                    string[] splitMessageSyncGroupName = splitMessage[1].Split('&');
                    string syncGroup = splitMessageSyncGroupName[0];
                    string messageUniqueKey = "None";
                    // A message without a GUID part keeps the key "None" and is always processed.
                    if (splitMessageSyncGroupName.Length >= 2)
                        messageUniqueKey = splitMessageSyncGroupName[1];

                    if (_synchronizationGroupName != null && string.Equals(syncGroup, _synchronizationGroupName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        var syncEvent = (SyncEvent)Enum.Parse(typeof(SyncEvent), splitMessage[2]);
                        if (!_lastReceivedMessageIDs.ContainsKey(syncEvent))
                        {
                            // The placeholder "First" never equals a GUID, so the first message of
                            // each event type always passes.
                            _lastReceivedMessageIDs.Add(syncEvent, "First");
                        }
                        string lastReceivedMessageID = _lastReceivedMessageIDs[syncEvent];
                        if (messageUniqueKey != lastReceivedMessageID || messageUniqueKey == "None")
                        {
                            _lastReceivedMessageIDs[syncEvent] = messageUniqueKey;
                            if (MasterSlaveState == MasterSlaveState.Master)
                                Master_ProcessMessage(syncEvent, splitMessage);
                            else
                                Slave_ProcessMessage(syncEvent, splitMessage);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Debug($"Received an invalid Sync Packet: {messageReceived}. Exception: {ex.Message}", ex);
                }
                finally
                {
                    Monitor.Exit(_masterSlaveSwitchLock);
                }
            }
            else
            {
                Logger.DebugFormat("Sync - MessageCallback - Could not acquire lock in time, ignoring message. + {0}", messageReceived);
            }
        }

        /// <summary>
        /// A master reacts only to another master's heartbeat, for the election, and to slave
        /// acknowledgements, whose payload is the slave's zone ID. The last time each slave was
        /// heard is kept in the slaves dictionary, which the programmatic content manager also
        /// receives.
        /// </summary>
        private void Master_ProcessMessage(SyncEvent syncEvent, string[] splitMessage)
        {
            switch (syncEvent)
            {
                case SyncEvent.MasterHeartbeat:
                    var receivedSessionID = new Guid(splitMessage[3]);
                    var dateTimeFormat = CultureInfo.InvariantCulture;
                    DateTime receivedMasterLastCheckInUtc = DateTime.MinValue;

                    // The check-in field is optional; when it is missing or does not parse the
                    // value stays MinValue, which makes this master yield.
                    if (splitMessage.Length > 4)
                    {
                        DateTime.TryParseExact(splitMessage[4],
                                FormatLastCheckinDateTime,
                                dateTimeFormat,
                                DateTimeStyles.None,
                                out receivedMasterLastCheckInUtc
                        );
                    }

                    Master_ProcessMasterHeartbeat(receivedSessionID, receivedMasterLastCheckInUtc);
                    break;
                case SyncEvent.SlaveHeartbeat:
                    var slaveID = new Guid(splitMessage[3]);
                    lock (_masterSlaveDictionaryMutex)
                    {
                        if (_masterStuff.slaves.ContainsKey(slaveID))
                        {
                            _masterStuff.slaves[slaveID] = DateTime.Now;
                        }
                        else
                        {
                            _masterStuff.slaves.Add(slaveID, DateTime.Now);
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Election between two masters of one group. This zone yields if the other sends no
        /// check-in time, if this zone has never checked in or the other checked in later, or if
        /// both check-ins match to the second and the other session GUID compares greater.
        /// Otherwise it stays master, and the other, running the same comparison on this zone's
        /// heartbeat, yields.
        /// </summary>
        private void Master_ProcessMasterHeartbeat(Guid receivedSessionID, DateTime receivedMasterLastCheckInUtc)
        {
            if (receivedMasterLastCheckInUtc == DateTime.MinValue)
            {
                Logger.Debug(string.Format("Sync - Master Player received a heartbeat from another Master Player that is not compatible with the last check-in feature. This Master Player will now become a slave to it. Zone {0}", this.View.ZoneID));
                SwitchToSlave();
            }

            if (!ServiceManager.NetworkService.LastCheckInUtcTime.HasValue || receivedMasterLastCheckInUtc > ServiceManager.NetworkService.LastCheckInUtcTime)
            {
                Logger.Debug(string.Format("Sync - Master Player received a heartbeat from another Master Player with a more recent check-in date. This Master Player will now become a slave to it. Zone {0}", this.View.ZoneID));
                SwitchToSlave();
            }
            else if (receivedMasterLastCheckInUtc.ToString(FormatLastCheckinDateTime, CultureInfo.InvariantCulture) == ServiceManager.NetworkService.LastCheckInUtcTime.Value.ToString(FormatLastCheckinDateTime, CultureInfo.InvariantCulture) &&
                     receivedSessionID.CompareTo(_masterStuff.SynchronizationSessionID) > 0)
            {
                Logger.Debug(string.Format("Sync - Master Player received a heartbeat from another Master Player with a higher session ID. This Master Player will now become a slave to it. Zone {0}", this.View.ZoneID));
                SwitchToSlave();
            }
        }

        /// <summary>
        /// Any message from the group counts as a sign of life: the heartbeat-expiry timer stops on
        /// entry and, if this zone may be master, restarts in finally with a full interval. Play
        /// plays the queued execution unless interrupted or paused, Queue and ProgrammaticQueue
        /// prepare the next one, GeneratePlaylist regenerates locally, and MasterHeartbeat may
        /// start an election or send an acknowledgement.
        /// </summary>
        private void Slave_ProcessMessage(SyncEvent syncEvent, string[] splitMessage)
        {
            _slaveStuff.masterHeartbeatExpiredTimer.Stop();
            try
            {
                switch (syncEvent)
                {
                    case SyncEvent.Play:
                        Logger.Debug(string.Format("Sync - MessageCallback - Play event received. Zone {0}", this.View.ZoneID));
                        // The play-expiry timer is stopped here and rearmed in finally from the
                        // last queued length, so each Play gives the master about three spot
                        // lengths to send the next one.
                        _slaveStuff.masterPlayExpiredTimer.Stop();
                        try
                        {
                            bool interruptMode = false;
                            lock (_isInterruptedLock)
                            {
                                if (!_isInterrupted && !_isPausedByFullScreenZone)
                                {
                                    Slave_Play("Sync - Play - ");
                                }
                                else if (_isPausedByFullScreenZone)
                                {
                                    // Remembered so HandleExternalResume can play it when the
                                    // full-screen pause ends.
                                    _receivedPlayWhenFrozen = true;
                                    Logger.Debug($"{View.ZoneID} Received play while suspended for other zone's fullscreen");
                                }
                                else
                                {
                                    interruptMode = true;
                                }
                            }

                            if (interruptMode)
                            {
                                Logger.Debug(string.Format("Sync - MessageCallback - Play event ignored due to interrupt or full screen spot. Zone {0}", this.View.ZoneID));
                            }
                        }
                        finally
                        {
                            if (_canBeMaster)
                            {
                                RestartPlayExpiredTimer();
                            }
                        }

                        break;

                    case SyncEvent.Queue:
                        {
                            var bundleID = new Guid(splitMessage[3]);
                            var designID = new Guid(splitMessage[4]); //can be Guid.Empty if none specified
                            // Fields 3 to 8 follow the order written by Master_BroadcastQueue; the
                            // full-screen field is read only when present and is false otherwise.
                            var bundleOrder = int.Parse(splitMessage[5]);
                            var executionUdpSyncPort = int.Parse(splitMessage[6]);
                            var designGroup = splitMessage[7];
                            var forceFullScreen = false;
                            if (splitMessage.Length >= 9)
                            {
                                forceFullScreen = bool.Parse(splitMessage[8]);
                            }

                            Logger.Debug(string.Format("Sync - MessageCallback - Queue event received: BundleID: {0}, DesignID: {1}, BundleOrder: {2}, ExecutionUdpSyncPort: {3}, DesignGroup: {4}, FullScreen: {5}, Zone: {6}",
                                bundleID, designID, bundleOrder, executionUdpSyncPort, designGroup, forceFullScreen, this.View.ZoneID));
                            // A full-screen request takes effect only on zones allowed to go full
                            // screen.
                            forceFullScreen = forceFullScreen && _canGoFullscreen;

                            Slave_Queue(bundleID, designID, bundleOrder, executionUdpSyncPort, designGroup, forceFullScreen);
                        }
                        break;
                    case SyncEvent.ProgrammaticQueue:
                        {
                            var executionUdpSyncPort = int.Parse(splitMessage[3]);
                            var programmaticAd = splitMessage[4];
                            Logger.Debug(
                                $"Sync - MessageCallback - Programmatic Queue event received: ExecutionUdpSyncPort: {executionUdpSyncPort}, Ad {programmaticAd}, Zone: {this.View.ZoneID}");

                            var ad = Newtonsoft.Json.JsonConvert.DeserializeObject<Elnero.Playback.Client.Shared.Programmatic.Models.Ad>(programmaticAd);

                            Slave_ProgrammaticQueue(executionUdpSyncPort, ad);
                        }
                        break;
                    case SyncEvent.GeneratePlaylist:
                        Logger.Debug(string.Format("Sync - MessageCallback - GeneratePlaylist event received. Zone {0}", this.View.ZoneID));
                        Slave_GeneratePlaylist();
                        break;
                    case SyncEvent.MasterHeartbeat:
                        {
                            DateTime receivedMasterLastCheckInUtc = DateTime.MinValue;

                            if (splitMessage.Length > 4)
                            {
                                DateTime.TryParseExact(splitMessage[4],
                                    FormatLastCheckinDateTime,
                                    CultureInfo.InvariantCulture,
                                    DateTimeStyles.None,
                                    out receivedMasterLastCheckInUtc
                                );
                            }

                            Slave_ProcessMasterHeartbeat(receivedMasterLastCheckInUtc);
                        }
                        break;
                }
            }
            finally
            {
                if (_canBeMaster)
                {
                    _slaveStuff.masterHeartbeatExpiredTimer.Start();
                }
            }
        }

        /// <summary>
        /// With a positive offline threshold in minutes (0, the default, turns the check off), a
        /// slave whose own check-in is recent forces an election when the master's check-in is at
        /// least that old. For example, with a 60 minute threshold, a master last checked in 90
        /// minutes ago and a slave 5 minutes ago, the slave promotes itself. Otherwise it
        /// acknowledges the heartbeat at most once every 20 s.
        /// </summary>
        private void Slave_ProcessMasterHeartbeat(DateTime receivedMasterLastCheckInUtc)
        {
            var offlineMinutes = Int32.Parse(ServiceManager.ConfigurationService.GetValue("TorroRen.Network", "NetworkService.MasterPlayerOfflineThresholdMinutes", "0"));
            if (offlineMinutes > 0 && receivedMasterLastCheckInUtc > DateTime.MinValue)
            {
                if (DateTime.UtcNow.Subtract(receivedMasterLastCheckInUtc).TotalMinutes >= offlineMinutes && DateTime.UtcNow.Subtract(ServiceManager.NetworkService.LastCheckInUtcTime ?? DateTime.MinValue).TotalMinutes < offlineMinutes)
                {
                    //To avoid never-ending elections situation when the current player has a long offline period: (ex: power surge, PC down, power outage)
                    Logger.Info("Master player is offline for too long, switching from slave to master to force an election.");
                    // Runs on a thread-pool thread, so SwitchToMaster waits for
                    // _masterSlaveSwitchLock until this message has been processed.
                    ThreadPool.QueueUserWorkItem(delegate (object ts)
                    {
                        Slave_MasterHeartbeatExpired(null, null);

                    });
                    return;
                }
            }

            //Acknowledge master heartbeat every 20 seconds only
            if (_slaveStuff.lastHeartbeatSentBack < DateTime.Now.AddSeconds(-20))
            {
                Logger.Debug($"Sending acknowledge heartbeat to the master player");
                // The acknowledgement carries this zone's ID and is sent once, not repeated; its
                // send time also anchors the HTML validation budget in Slave_HTMLDesignValidation.
                BroadcastOverUdp(SyncEvent.SlaveHeartbeat, 1, View.ZoneID.ToString());
                _slaveStuff.lastHeartbeatSentBack = DateTime.Now;
            }
        }

        #endregion

        #region Master disconnection monitoring

        /// <summary>
        /// Arms the slave's play-expiry timer for three times the last queued length plus the
        /// heartbeat latency; a 10000 ms queued spot gives 30000 ms plus the latency. A length of
        /// 0, set when nothing has been queued or an interrupt cleared it, leaves the timer
        /// untouched.
        /// </summary>
        private void RestartPlayExpiredTimer()
        {

            if (!_canBeMaster)
                return;
            try
            {
                var allowedTime = 0;
                var lastQueuedDesignDurationMs = _slaveStuff.lastQueuedDesignDurationMs;
                if (lastQueuedDesignDurationMs != 0)
                {
                    allowedTime = lastQueuedDesignDurationMs * 3 + _slaveStuff.heartbeatMaxLatency;
                }
                //Avoid restarting with a 0 interval - 
                if (allowedTime != 0)
                {
                    _slaveStuff.masterPlayExpiredTimer.Interval = allowedTime;
                    _slaveStuff.masterPlayExpiredTimer.Start();
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(string.Format("Unable to calculate next expected play time for timeout. Zone {0}", this.View.ZoneID), ex);
            }
        }

        /// <summary>
        /// Play-expiry allowance before any spot has been queued: twice the longest design length
        /// known to the playlist or forward-and-store service, plus buffer. A longest design of
        /// 30000 ms gives 60000 ms plus buffer; 0 means no design is known and the caller does not
        /// start the timer.
        /// </summary>
        private int CalculateAllowedTimeTillNextQueueOrPlay(int buffer)
        {
            var playlistMax = _playlistService.LongestDesignDurationMs;
            var fwsMax = _forwardAndStoreService.LongestDesignDurationMs;
            var estimated = Math.Max(playlistMax, fwsMax);
            if (estimated == 0)
                return 0;
            return (estimated * 2 + buffer);
        }

        #endregion

        #region Master / Slave initializcations

        /// <summary>
        /// Builds master state and starts the queue and play threads. It waits 30 s for
        /// _masterSlaveSwitchLock, logs, then waits without limit. It refuses to run while master
        /// or slave state still exists, so Stop must have cleared the previous role. It holds the
        /// lock until the queue thread has queued its first execution, and only then starts the
        /// play thread.
        /// </summary>
        private void InitializeAsMaster()
        {
            try
            {
                if (!Monitor.TryEnter(_masterSlaveSwitchLock, 30000))
                {
                    Logger.Error($"Did not initialize as master after 30s : Still waiting after lock. ");
                    Monitor.Enter(_masterSlaveSwitchLock);
                }

                Logger.Info("Initializing player as Master");

                if (_masterStuff != null || _slaveStuff != null)
                {
                    Logger.Error("InitializeAsMaster was called despite this ZonePresenter being already initialized (or improperly cleaned up when switching from Slave to Master mode)");
                    return;
                }

                MasterSlaveState = MasterSlaveState.Master;
                _masterStuff = new MasterStuff();
                _masterStuff.PlaylistProgrammaticContentManager = new PlaylistProgrammaticContentManager(View.ZoneID, View.OriginalSize, _playlist, ServiceManager.NetworkService.GetHttpRequestHeaders(), new AdProviderFactory(ServiceManager.NetworkService.GetHttpHelperFactory(), ServiceManager.NetworkService.GetWebProxyConfig()),
                    _designSelector, Logger, _masterStuff.slaves, new TickableTimer(), SystemClock.Instance, ServiceManager.NetworkService, ServiceManager.Get<AdServerConfigurationService>(), ServiceManager.ConfigurationService);
                // In clock-sync mode the regenerator owns display times, and the content manager
                // is enabled only after the first execution is queued; otherwise it is enabled at
                // once.
                if (_enableClockSync)
                {
                    // The minimum preemption comes from the content manager, or 20 s when there is
                    // none.
                    int minPreemtionBeforePlaytime = _masterStuff.PlaylistProgrammaticContentManager?.MaxPreemtionInSec ?? 20;
                    _masterStuff.clockSyncPlaylistRegenerator = new ClockSyncPlaylistRegenerator(Logger, _playlistService, View, SystemClock.Instance, minPreemtionBeforePlaytime, _masterStuff, _logExpectedPlayTimes);

                    View.DefaultQueuedSpotDisplayTimeFunction =
                        _masterStuff.clockSyncPlaylistRegenerator.GetFirstQueuedSpotDisplayDate;

                }
                else
                {
                    _masterStuff.PlaylistProgrammaticContentManager.Enable();
                }
                _masterStuff.PlaylistProgrammaticContentManager.OnProgrammaticAdFetched += OnProgrammaticAdFetched;
                _masterStuff.PlaylistProgrammaticContentManager.OnPlaylistNeedsToBeGenerated += OnPlaylistNeedsToBeGenerated;
                _masterStuff.PlaylistProgrammaticContentManager.OnPlaylistDisplayTimesNeedsToBeEstimated += OnPlaylistDisplayTimesNeedsToBeEstimated;

                if (_enablePlayerSync)
                {
                    // Heartbeats go out every 2000 ms under a new session GUID, which breaks ties
                    // in the master election.
                    _masterStuff.HeartbeatTimer = new System.Timers.Timer();
                    _masterStuff.HeartbeatTimer.Elapsed += Master_BroadcastMasterHeartbeat;
                    _masterStuff.HeartbeatTimer.Interval = 2000;
                    _masterStuff.HeartbeatTimer.Start();
                    _masterStuff.SynchronizationSessionID = Guid.NewGuid();
                }

                // Index 0 of each wait array is the stop event, so Stop wakes both threads' waits.
                _masterStuff.syncEventsQueue[0] = _masterStuff.syncEventStop;
                _masterStuff.syncEventsQueue[1] = _masterStuff.syncEventQueueNext;
                _masterStuff.SyncEventsChangePlayComplete[0] = _masterStuff.syncEventStop;
                _masterStuff.SyncEventsChangePlayComplete[1] = _masterStuff.syncEventChangePlayCompleted;
                _masterStuff.syncEventsPlay[0] = _masterStuff.syncEventStop;
                _masterStuff.syncEventsPlay[1] = _masterStuff.syncEventPlayNext;


                // With base port 0 every video gets port 0; otherwise ports base to base+4 are
                // handed out round-robin by Legacy_SetFrameSync.
                int executionBasePort = _baseExecutionUdpSyncPort;
                if (executionBasePort == 0)
                {
                    _masterStuff.executionUdpSyncPorts.Add(0);
                }
                else
                {
                    for (int i = 0; i < 5; i++)
                    {
                        _masterStuff.executionUdpSyncPorts.Add(executionBasePort + i);
                    }
                }

                _masterStuff.threadQueue = new Thread(t => Elnero.Playback.Client.Shared.Threading.ThreadStart(Master_QueueNext));
                _masterStuff.threadQueue.Name = string.Format("threadQueue [{0}]", View.ZoneID);
                _masterStuff.threadQueue.IsBackground = true;

                _masterStuff.threadQueue.Start();

                Logger.DebugFormat("Zone waiting for queue ready [{0}]", View.ZoneID);
                // Waits for the queue thread's first queued execution; the play thread starts
                // afterwards only if the zone is still running.
                _masterStuff.syncEventPlayReady.WaitOne();
                if (_enableClockSync)
                {
                    _masterStuff.PlaylistProgrammaticContentManager.Enable();
                }
                if (State == ZoneState.Running)
                {
                    if (_enablePlayerSync)
                    {
                        // The watch timer is created here but started only by
                        // ResetMasterWatchTimer after each play.
                        _masterStuff.playExpiredTimer = new System.Timers.Timer();
                        _masterStuff.playExpiredTimer.Elapsed += Master_ExpirePlaytimer;
                    }

                    _masterStuff.threadPlay = new Thread(t => Elnero.Playback.Client.Shared.Threading.ThreadStart(Master_PlayNext));
                    _masterStuff.threadPlay.Name = string.Format("threadPlay [{0}]", View.ZoneID);
                    _masterStuff.threadPlay.IsBackground = true;

                    _masterStuff.threadPlay.Start();
                }
            }
            finally
            {
                Monitor.Exit(_masterSlaveSwitchLock);
            }
        }

        private void OnPlaylistDisplayTimesNeedsToBeEstimated(object sender, EventArgs e)
        {
            this.RecalculatePlaylistEstimatedDisplayTimes();
        }

        private void OnPlaylistNeedsToBeGenerated(object sender, TorroRen.Playlist.EventArgs.GeneratePlaylistEventArgs e)
        {
            // The content manager asks for regeneration; it runs as a master generation, not a
            // slave one.
            GeneratePlaylist(e, false);
        }

        private void OnProgrammaticAdFetched(object sender, TorroRen.Playlist.EventArgs.ProgrammaticAdFetchedEventArgs e)
        {
            ServiceManager.PlaylistService.SaveProgrammaticAds(e.ProgrammaticAds);
        }

        /// <summary>
        /// Fires when the master has not played within the watch timeout. Unless a video or
        /// interactive interrupt is current, it logs a warning and demotes this zone to slave.
        /// </summary>
        private void Master_ExpirePlaytimer(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (_mediaInterrupter.CurrentInterruptState != InterruptState.Video && _mediaInterrupter.CurrentInterruptState != InterruptState.Interactive)
                {
                    Logger.Warn($"This face did not play for too long... Probably either deadlocked or hung for some time. Reverting to slave. Zone {View.ZoneID}");
                    ServiceManager.Get<TorroRen.EventLog.EventLogService>().WriteEntry(EventSourceID, LogType.Error, Level.Warning, "Master play thread timed out (interrupt?)");
                    SwitchToSlave();
                }
            }
            catch (Exception)
            {
                Logger.Error("Error... Failed to switch to slave after master spent too long not playing anything");
            }
        }

        /// <summary>
        /// Builds slave state: a heartbeat-expiry timer set to the slave's maximum latency and
        /// started at once, and a play-expiry timer armed with
        /// CalculateAllowedTimeTillNextQueueOrPlay only when this zone may be master and the
        /// allowance is positive. Lock and refusal rules match InitializeAsMaster.
        /// </summary>
        private void InitializeAsSlave()
        {
            try
            {
                if (!Monitor.TryEnter(_masterSlaveSwitchLock, 30000))
                {
                    Logger.Error($"Did not initialize to slave after 30s : still waiting after lock. Zone {View.ZoneID}");
                    Monitor.Enter(_masterSlaveSwitchLock);
                }

                Logger.Info("Initializing player as Slave");

                if (_masterStuff != null || _slaveStuff != null)
                {
                    Logger.Error("InitializeAsSlave was called despite this ZonePresenter being already initialized (or improperly cleaned up when switching from Master to Slave mode)");
                    return;
                }

                MasterSlaveState = MasterSlaveState.Slave;
                _slaveStuff = new SlaveStuff();

                _slaveStuff.masterHeartbeatExpiredTimer = new System.Timers.Timer();
                _slaveStuff.masterHeartbeatExpiredTimer.Elapsed += Slave_MasterHeartbeatExpired;
                _slaveStuff.masterHeartbeatExpiredTimer.Interval = _slaveStuff.heartbeatMaxLatency;
                _slaveStuff.masterHeartbeatExpiredTimer.Start();

                var allowedTime = CalculateAllowedTimeTillNextQueueOrPlay(_slaveStuff.heartbeatMaxLatency);
                _slaveStuff.masterPlayExpiredTimer = new System.Timers.Timer();
                _slaveStuff.masterPlayExpiredTimer.Elapsed += Slave_MasterPlayWaitExpired;
                if (_canBeMaster && (allowedTime > 0))
                {
                    _slaveStuff.masterPlayExpiredTimer.Interval = allowedTime;
                    _slaveStuff.masterPlayExpiredTimer.Start();
                }
            }
            finally
            {
                Monitor.Exit(_masterSlaveSwitchLock);
            }
        }

        /// <summary>
        /// Promotes a slave by stopping it and starting it again as master. A zone not allowed to
        /// be master goes to SwitchToSlave instead, which does nothing if it is already a slave. A
        /// programmatic execution playing on the slave is ended before Stop; on a master the call
        /// only logs.
        /// </summary>
        private void SwitchToMaster()
        {
            if (!_canBeMaster)
            {
                Logger.Debug(string.Format("Zone {0} tried to become master, but is not allowed as another zone on this player has priority (ie: it can play fullscreen spots and this one can't).", View.ZoneID));
                SwitchToSlave();
                return;
            }

            try
            {
                if (!Monitor.TryEnter(_masterSlaveSwitchLock, 30000))
                {
                    Logger.Error($"Did not switch to master after 30s waiting after lock. Zone {View.ZoneID}");
                    Monitor.Enter(_masterSlaveSwitchLock);
                }

                if (this.MasterSlaveState != MasterSlaveState.Master)
                {
                    if (this.MasterSlaveState == MasterSlaveState.Slave && _slaveStuff != null)
                    {
                        TerminateCurrentProgrammaticExecution();
                        Stop();
                    }

                    this.MasterSlaveState = MasterSlaveState.Master;
                    // Start enters _masterSlaveSwitchLock again inside InitializeAsMaster; Monitor
                    // is re-entrant, so that nested TryEnter succeeds at once.
                    Start();
                }
                else
                    Logger.Debug("Tried to switch to master while already master");
            }
            finally
            {
                Monitor.Exit(_masterSlaveSwitchLock);
            }
        }

        void TerminateCurrentProgrammaticExecution()
        {
            // Only a playing programmatic ad is ended before the role switch.
            if (View?.PlayingNowExecution?.ProgrammaticAd != null)
            {
                View?.TerminatePlay();
            }
        }

        /// <summary>
        /// Demotes a master by stopping its threads and timers and starting it again as slave;
        /// nothing changes if it is already a slave.
        /// </summary>
        private void SwitchToSlave()
        {
            try
            {
                if (!Monitor.TryEnter(_masterSlaveSwitchLock, 30000))
                {
                    Logger.Error($"Did not switch to slave after 30s waiting after lock. Zone {View.ZoneID}");
                    Monitor.Enter(_masterSlaveSwitchLock);
                }

                if (this.MasterSlaveState != MasterSlaveState.Slave)
                {
                    if (this.MasterSlaveState == MasterSlaveState.Master && _masterStuff != null)
                    {
                        Stop();
                    }

                    this.MasterSlaveState = MasterSlaveState.Slave;
                    Start();
                }
            }
            finally
            {
                Monitor.Exit(_masterSlaveSwitchLock);
            }
        }

        /// <summary>
        /// Aims the clock-sync timer at the end of the current spot. It returns at once without
        /// master state, for a non-positive length, or when the length is unchanged. Before
        /// anything plays the target becomes the regenerator's first play time instead. The timer
        /// is created once and polls every 10 ms; later calls only change the target and length
        /// under clockSyncTimerLock.
        /// </summary>
        private void SetupClockSyncTimer(int spotLengthMs)
        {
            if (_masterStuff == null|| _masterStuff.clockSyncSpotLengthMs == spotLengthMs || spotLengthMs <= 0)
                return;

            try
            {
                if (!Monitor.TryEnter(_masterSlaveSwitchLock, 30000))
                {
                    Logger.Error($"Did not SetupClockSyncTimer after 30s : still waiting after lock. Zone {View.ZoneID}");
                    Monitor.Enter(_masterSlaveSwitchLock);
                }
                _masterStuff.clockSyncSpotLengthMs = spotLengthMs;

                var nextTarget = _masterStuff.clockSyncPlaylistRegenerator.GetNextEndOfSpot(DateTime.Now, _masterStuff.currentLoop, spotLengthMs);

                if (!Playing)
                {
                    if (nextTarget != DateTime.MinValue)
                        nextTarget = _masterStuff.clockSyncPlaylistRegenerator.FirstPlayTime;
                    else
                        Logger.Error("First spot was not set");
                }
                lock (_masterStuff.clockSyncTimerLock)
                {
                    _masterStuff.clockSyncNextTarget = nextTarget;
                }

                Logger.Info("Setting Clock Sync Timer with Spot Length of " + spotLengthMs + "ms. Next spot will be at " + nextTarget.ToString("yyyy-MM-dd hh:mm:ss:ttt"));

                if (_masterStuff.clockSyncTimer == null)
                {
                    _masterStuff.clockSyncTimer = new System.Timers.Timer();
                    _masterStuff.clockSyncTimer.Elapsed += (object sender, ElapsedEventArgs e) =>
                    {
                        lock (_masterStuff.clockSyncTimerLock)
                        {
                            if (DateTime.Now >= _masterStuff.clockSyncNextTarget)
                            {
                                // Advances the target in whole spot lengths until it is at least 2
                                // s ahead: with target 12:00:00.000, length 10000 ms and now
                                // 12:00:00.005 it becomes 12:00:10.000. A late tick therefore
                                // skips missed slots and signals a single play.
                                while (_masterStuff.clockSyncNextTarget < DateTime.Now.AddSeconds(2))
                                {
                                    _masterStuff.clockSyncNextTarget = _masterStuff.clockSyncNextTarget.AddMilliseconds(_masterStuff.clockSyncSpotLengthMs);
                                }

                                // Each due target signals the play thread once.
                                _masterStuff.syncEventPlayNext.Set();
                            }
                        }
                    };

                    _masterStuff.clockSyncTimer.Interval = 10;
                    _masterStuff.clockSyncTimer.Start();
                }
            }
            finally
            {
                Monitor.Exit(_masterSlaveSwitchLock);
            }
        }
        #endregion

        #region Interrupts

        /// <summary>
        /// Builds an execution from the bundle's spot for the given duration and view size; returns
        /// null when the bundle has no spot.
        /// </summary>
        private IExecution GetExecution(int durationInSeconds, Guid bundleId)
        {
            var spot = _playlistService.GetSpot(durationInSeconds, bundleId, View.OriginalSize);
            if (spot == null)
                return null;
            return spot.GetExecution(_designSelector);
        }

        private void TakeOverService_OnRunTakeOver(TakeOverInvokeModel takeOverInvokeModel)
        {
            // Take-overs for other zones are ignored; the trigger code travels as an execution
            // property.
            if (View.ZoneID != takeOverInvokeModel.ZoneID)
                return;

            var interrupt = new Interrupt
            {
                InterruptBundleID = takeOverInvokeModel.BundleID,
                DurationInSeconds = takeOverInvokeModel.DurationInSeconds,
                ExecutionPriority = takeOverInvokeModel.ExecutionPriority,
                InterruptSource = InterruptSource.TakeOver,
                InterruptSourceID = takeOverInvokeModel.TakeOverID,
                InterruptState = takeOverInvokeModel.State,
                TakeOverMessage = takeOverInvokeModel.TakeOverMessage,
                Properties =
                {
                    {"TriggerCode", takeOverInvokeModel.TriggerCode}
                }
            };

            OnInterruptCommand(interrupt);
        }

        private void TakeOverService_OnPrepareTakeOver(Guid zoneId)
        {
            if (View.ZoneID != zoneId)
                return;

            // Double buffering is on only when the setting is exactly "true".
            var doubleBuffered = ServiceManager.ConfigurationService.GetValue("TorroRen.GUI.Controls", "Override.DoubleBuffered", "false") == "true";
            _mediaInterrupter.DoubleBufferInterruptMediaElements(doubleBuffered, DoubleBufferableInterruptType.OverrideTakeOver);
        }

        private void EmergencyService_OnRunEmergency(InterruptState interruptState, EmergencyInvokeModel emergencyInvokeModel)
        {
            if (View.ZoneID != emergencyInvokeModel.ZoneID)
                return;

            var interrupt = new Interrupt
            {
                InterruptBundleID = emergencyInvokeModel.BundleID,
                DurationInSeconds = emergencyInvokeModel.DurationInSeconds,
                ExecutionPriority = emergencyInvokeModel.ExecutionPriority,
                InterruptSource = InterruptSource.Emergency,
                InterruptSourceID = emergencyInvokeModel.EmergencyMessageID,
                InterruptState = interruptState,
                EmergencyMessage = emergencyInvokeModel.EmergencyMessage,
            };

            OnInterruptCommand(interrupt);
        }

        private void EmergencyService_OnPrepareEmergency(Guid zoneId)
        {
            if (View.ZoneID != zoneId) //This event was triggered by another zone
                return;

            var doubleBuffered = ServiceManager.ConfigurationService.GetValue("TorroRen.GUI.Controls", "Override.DoubleBuffered", "false") == "true";
            _mediaInterrupter.DoubleBufferInterruptMediaElements(doubleBuffered, DoubleBufferableInterruptType.OverrideEmergency);
        }

        /// <summary>
        /// Management interrupts run as TCPInterrupt with no end. A request for the state already
        /// active on a TCP interrupt is only logged, and a stop request cannot end an execution of
        /// another priority. Any other request becomes an Interrupt that carries the requested
        /// bundle ID as a property.
        /// </summary>
        private void ManagementService_OnInterruptCommand(ManagementService.InterruptEvent @event)
        {
            if (_mediaInterrupter.CurrentInterruptState == @event.InterruptState &&
                CurrentExecution != null &&
                CurrentExecution.ExecutionPriority == ExecutionPriority.TCPInterrupt)
            {
                Logger.InfoFormat("Info interrupt received. Already in " + @event.InterruptState + " state!!");
            }
            else if (@event.InterruptState == InterruptState.None && CurrentExecution != null &&
                     CurrentExecution.ExecutionPriority != ExecutionPriority.TCPInterrupt)
            {
                Logger.InfoFormat(string.Format("Can not use this command to stop {0}. This command can only be used to stop TCP Interrupts", CurrentExecution.ExecutionPriority));
            }
            else
            {
                var interrupt = new Interrupt
                {
                    InterruptBundleID = @event.BundleId,
                    DurationInSeconds = int.MaxValue,
                    ExecutionPriority = ExecutionPriority.TCPInterrupt,
                    InterruptSource = InterruptSource.Dynamic,
                    InterruptSourceID = null,
                    InterruptState = @event.InterruptState,
                    Properties =
                    {
                        { "RequestedBundleId", @event.RequestedBundleId }
                    }
                };

                OnInterruptCommand(interrupt);
            }
        }

        /// <summary>
        /// Applies an interrupt under _designChangeLock, so it cannot interleave with the play
        /// thread's switch or with completion handling. It is ignored when there is no view, when
        /// the zone is not running, or when the state equals the current one; Video is exempt from
        /// that last rule, so a new video interrupt can replace a running one.
        /// </summary>
        private void OnInterruptCommand(Interrupt interrupt)
        {
            Logger.InfoFormat("Info interrupt received. Processing interrupt request from state [{0}] to state [{1}].",
                _mediaInterrupter.CurrentInterruptState, interrupt.InterruptState);
            lock (_designChangeLock)
            {
                if (View == null
                    || _state != ZoneState.Running
                    || (interrupt.InterruptState != InterruptState.Video
                        && interrupt.InterruptState == _mediaInterrupter.CurrentInterruptState))
                {
                    Logger.InfoFormat("Trying to interrupt view {2} with state {0}, and bundleID {1}, but Interrupt state was already {3}", _state, interrupt.InterruptBundleID, View != null ? View.ZoneID.ToString() : "NULL", _mediaInterrupter.CurrentInterruptState);
                    return;
                }
                switch (interrupt.InterruptState)
                {
                    #region InterruptState Play
                    case InterruptState.Video:
                        //Reset ExecutionSelector(s) to enable next execution selection logic causing the spot to used immediately

                        if (interrupt.InterruptSource != InterruptSource.Sequential)
                        {
                            // Resetting the bundle's rank in the selector makes its design be
                            // chosen now; sequential interrupts keep their rank.
                            _designSelector.ResetRank(interrupt.InterruptBundleID);
                        }
                        PerformInterrupt(interrupt, null);
                        break;
                    #endregion
                    #region InterruptState StandBy
                    case InterruptState.Interactive:
                        // A standby doesn't necessarily has to interrupt other designs.
                        // If there's something playing already with higher priority then 
                        // we don't interrupt and let the design manager play when it's ready.
                        if (CurrentExecution == null || interrupt.ExecutionPriority >= CurrentExecution?.ExecutionPriority)
                        {
                            // Interactive plays the eternal default spot with the interrupt's
                            // priority, only over nothing or over equal or lower priority, and the
                            // playlog records the blank file.
                            var execution = _eternalDefaultSpot.GetExecution(_designSelector);
                            execution.ExecutionPriority = interrupt.ExecutionPriority;
                            PrepareInterruptExecution(interrupt, execution);
                            InterruptPlayout(execution, interrupt.InterruptState, null);
                            SavePlaylog(Library.LibraryService.BlankFileID, null, null, View.ZoneID, null);
                        }
                        break;
                    #endregion
                    #region InterruptState Stop
                    case InterruptState.None:
                        if (CurrentExecution == null || interrupt.ExecutionPriority >= CurrentExecution?.ExecutionPriority)
                        {
                            // A stop for the running interrupt's own source ends it; a stop for
                            // another source removes that source from the interrupter without
                            // touching the current one.
                            if (CurrentExecution?.InterruptSourceID == interrupt.InterruptSourceID)
                            {
                                StopInterrupt();
                            }
                            else
                            {
                                _mediaInterrupter.RemoveFromPlay(interrupt.InterruptSourceID);
                            }
                        }
                        //Stop a temporary/repeating design from running in case a priority spot is going to run next
                        else
                            _mediaInterrupter.TerminatePausedInterrupt(interrupt.ExecutionPriority);
                        break;
                    #endregion
                    #region InterruptState CustomPlay
                    case InterruptState.Custom:
                        // Custom plays the diagnostics spot; nothing happens when there is none.
                        var spot = _playlistService.GetDiagnosticsSpot(int.MaxValue);
                        if (spot == null)
                            break;
                        var execution2 = spot.GetExecution(_designSelector);
                        PrepareInterruptExecution(interrupt, execution2);
                        InterruptPlayout(execution2, interrupt.InterruptState, null);
                        break;
                    #endregion
                    default:
                        if (_state != ZoneState.Interrupted && _state != ZoneState.InterruptInProgress)
                        {
                            Logger.Warn("Invalid override state: " + _state.ToString());
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Runs a video interrupt. It uses the given execution or builds one from the bundle.
        /// Without one, a TCP interrupt plays the blank default spot and other priorities only log.
        /// For Temporary and Repeating priorities with double buffering, a follow-up execution is
        /// prepared and handed to the interrupter with the first. An interrupt lasting int.MaxValue
        /// seconds has its playlog saved when it starts.
        /// </summary>
        private void PerformInterrupt(Interrupt interrupt, IExecution nextExecution)
        {
            var execution = nextExecution ?? GetExecution(interrupt.DurationInSeconds, interrupt.InterruptBundleID);
            if (execution == null)
            {
                if (interrupt.ExecutionPriority == ExecutionPriority.TCPInterrupt)
                {
                    Logger.Warn("An interrupt was received but there is no currently valid Interrupt Design for this Zone. Interrupting with a [Blank] spot.");
                    var blankExecution = _eternalDefaultSpot.GetExecution(_designSelector);
                    blankExecution.ExecutionPriority = interrupt.ExecutionPriority;
                    InterruptPlayout(blankExecution, InterruptState.Video, null);
                }
                else
                {
                    Logger.Warn($"{interrupt.ExecutionPriority} interrupt was received but with the bundleId {interrupt.InterruptBundleID} no execution was found.");
                }

                return;
            }

            PrepareInterruptExecution(interrupt, execution);
            var executionToQueueAfter = this.PrepareExecutionToQueue(interrupt); //This must be done before InterruptPlayout to be effective

            InterruptPlayout(execution, InterruptState.Video, executionToQueueAfter);

            if (interrupt.DurationInSeconds == int.MaxValue)
                SavePlaylog(execution.Design.DesignID, execution.Design.BundleID, null, View.ZoneID, interrupt.InterruptSourceID);
        }

        /// <summary>
        /// Returns a second execution of the same bundle only for queuing priorities (Temporary,
        /// Repeating) whose override type is double-buffered. An ArgumentException from the
        /// priority-to-type mapping yields null.
        /// </summary>
        private IExecution PrepareExecutionToQueue(Interrupt interrupt)
        {
            try
            {
                if (!IsQueuingInterrupt(interrupt.ExecutionPriority)
                    || !_mediaInterrupter.IsDoubleBufferedForOverrides(
                        interrupt.ExecutionPriority.GetDoubleBufferableInterruptType()))
                {
                    return null;
                }
            }
            catch (ArgumentException ex)
            {
                Logger.Error("Unable to prepare execution to queue: " + ex.Message);
                return null;
            }

            var executionToQueueAfter = GetExecution(interrupt.DurationInSeconds, interrupt.InterruptBundleID);
            if (executionToQueueAfter != null)
            {
                PrepareInterruptExecution(interrupt, executionToQueueAfter);
            }
            return executionToQueueAfter;
        }

        /// <summary>
        /// For queuing priorities, plays the prepared execution through the interrupter's queued
        /// path. It returns false when the priority does not queue or the interrupter returned no
        /// execution, so the caller falls back to PerformInterrupt.
        /// </summary>
        private bool PerformQueuedInterrupt(Interrupt interrupt, IExecution executionToQueueAfter)
        {
            if (!IsQueuingInterrupt(interrupt.ExecutionPriority))
                return false;

            PrepareInterruptExecution(interrupt, executionToQueueAfter);
            var execution = InterruptWithQueuedSpot(executionToQueueAfter, interrupt.ExecutionPriority);
            if (execution == null)
                return false;

            if (execution.DurationS == int.MaxValue)
                SavePlaylog(execution.Design.DesignID, execution.Design.BundleID, null, View.ZoneID,
                    interrupt.InterruptSourceID);

            return true;
        }

        private static bool IsQueuingInterrupt(ExecutionPriority executionPriority)
        {
            return executionPriority == ExecutionPriority.Temporary ||
                   executionPriority == ExecutionPriority.Repeating;
        }

        /// <summary>
        /// Copies the interrupt's source, priority and messages onto the execution, merges its
        /// properties with overwrite, and records the state both as the enum and as its numeric
        /// string.
        /// </summary>
        private static void PrepareInterruptExecution(Interrupt interrupt, IExecution execution)
        {
            execution.InterruptSourceID = interrupt.InterruptSourceID;
            execution.ExecutionPriority = interrupt.ExecutionPriority;
            execution.InterruptSource = interrupt.InterruptSource;
            execution.EmergencyMessage = interrupt.EmergencyMessage;
            execution.TakeOverMessage = interrupt.TakeOverMessage;

            foreach (var property in interrupt.Properties)
            {
                execution.Properties[property.Key] = property.Value;
            }

            execution.Properties["InterruptState"] = interrupt.InterruptState;
            execution.Properties["InterruptStateCode"] = ((int)interrupt.InterruptState).ToString();
        }

        #endregion

        #region View (Zone) Events
        /// <summary>
        /// Wires progress and error events, initializes the view and builds the media interrupter.
        /// Zones with transitions get a separate form and a transitioner; other Zone views get a
        /// plain element bank with 0 ms transitions. A view that is not a Zone gets no interrupter.
        /// </summary>
        private void presenterView_OnLoaded(object sender, EventArgs e)
        {
            View.OnExecutionProgress += View_OnExecutionProgress;
            View.OnExecutionError += View_OnExecutionError;
            View.Initialise();
            if (View is SimpleWinForms.Zone zone)
            {
                if (View is SimpleWinForms.ZoneWithTransitions zoneWithTransitions)
                {
                    //There is a difference between before and after introducing the zone transitions with effects.
                    //The original zone was set to take the entire area (of the rectangle drawn by designer) and the 
                    //transition zone is set to take 100% of that area, BUT is fixed to 1920x1080 and then it is stretched to fit 
                    //the real size of the area. That is why when calculating the position of the zone in the screen 
                    //there is a factor (stretch factor) that is applied to different sizes.
                    var externalFormProvider = NotVisibleInAltTabForm.CreateFormWithTransitions(
                        zoneWithTransitions.Control.PointToScreen, zoneWithTransitions.Height, zoneWithTransitions.Width);
                    var transitioner = new InterruptTransitioner(externalFormProvider,
                        zoneWithTransitions.PointToScreen, zoneWithTransitions.TransitionDurationMs);
                    _mediaInterrupter = new MediaInterrupter(zoneWithTransitions, new InitializedMediaElementBank(
                        transitioner, zoneWithTransitions, zoneWithTransitions.TransitionDurationMs), transitioner);
                }
                else
                {
                    _mediaInterrupter = new MediaInterrupter(zone,
                        new InitializedMediaElementBank(zone, zone, 0), null);
                }
                
            }
        }

        private void presenterView_OnStarted(object sender, EventArgs e)
        {
            Start();
        }

        private void presenterView_OnStopped(object sender, EventArgs e)
        {
            Stop();
        }

        /// <summary>
        /// Marks the zone running (signaling Created the first time), clears the view's queue,
        /// initializes the current role and reschedules emergency and take-over messages for this
        /// zone.
        /// </summary>
        private void Start()
        {
            if (State != ZoneState.Running)
            {
                State = ZoneState.Running;
                _syncEventCreated.Set();
            }

            View.RemoveFromQueue();
            if (MasterSlaveState == MasterSlaveState.Master)
                InitializeAsMaster();
            else if (MasterSlaveState == MasterSlaveState.Slave)
                InitializeAsSlave();
            else Logger.Error("The zone was neither a master nor a slave.");
            RescheduleMessage();
        }

        private void RescheduleMessage()
        {
            ServiceManager.EmergencyMessageService.RescheduleEMOnZoneStart(View.ZoneID, View.Width, View.Height);
            ServiceManager.TakeOverService.RescheduleTakeOverOnZoneStart(View.ZoneID, View.Width, View.Height);
        }

        /// <summary>
        /// Stops threads, resets state to stopped and clears the generated playlist.
        /// </summary>
        private void Stop()
        {
            // The playlist thread is joined and the playlist cleared only when the playlist holds
            // spots. State becomes Stopped before the master threads are joined, so their loops,
            // which run only while Running, exit once the stop event wakes them.
            State = ZoneState.Stopping;

            if (_playlist != null)
                if (_playlist.Count > 0 )
            {
                if(_threadPlaylist != null && _threadPlaylist.IsAlive)
                {
                        Logger.DebugFormat("Zone clearing playlist, waiting for thread [{0}]",
                            _threadPlaylist.Name);
                        _threadPlaylist.Join();
                    }
                _playlist.Clear();
            }

            State = ZoneState.Stopped;

            if (MasterSlaveState == MasterSlaveState.Master)
            {
                // The stop event wakes both master threads; play is joined before queue.
                _masterStuff.syncEventStop.Set();
                if ((_masterStuff.threadPlay != null) && _masterStuff.threadPlay.IsAlive)
                {
                    Logger.DebugFormat("Zone waiting for thread [{0}]", _masterStuff.threadPlay.Name);
                    _masterStuff.threadPlay.Join();
                }

                if ((_masterStuff.threadQueue != null) && _masterStuff.threadQueue.IsAlive)
                {
                    Logger.DebugFormat("Zone waiting for thread [{0}]", _masterStuff.threadQueue.Name);
                    _masterStuff.threadQueue.Join();
                }
                _masterStuff.clockSyncTimer?.Dispose();
                if (_enablePlayerSync)
                {
                    _masterStuff.HeartbeatTimer.Dispose();
                    _masterStuff.playExpiredTimer.Dispose();
                }
                // Handlers are removed before the master state is disposed and set to null;
                // InitializeAsMaster requires it to be null before a master can start again.
                _masterStuff.PlaylistProgrammaticContentManager.OnProgrammaticAdFetched -= OnProgrammaticAdFetched;
                _masterStuff.PlaylistProgrammaticContentManager.OnPlaylistNeedsToBeGenerated -= OnPlaylistNeedsToBeGenerated;
                _masterStuff.PlaylistProgrammaticContentManager.OnPlaylistDisplayTimesNeedsToBeEstimated -= OnPlaylistDisplayTimesNeedsToBeEstimated;
                _masterStuff.Dispose();
                _masterStuff = null;
            }
            else if (MasterSlaveState == MasterSlaveState.Slave)
            {
                // Slave timers are disposed and the state dropped, which InitializeAsSlave also
                // requires before the next start.
                _slaveStuff.masterHeartbeatExpiredTimer.Dispose();
                _slaveStuff.masterPlayExpiredTimer.Dispose();
                _slaveStuff = null;
                View.Play();
            }
            Playing = false;
        }
        #endregion

        #region Master Functions - Interrupts

        /// <summary>
        /// Marks the zone interrupted, gives the execution and optional follow-up to the
        /// interrupter together with the current priority, and stops the master watch timer so
        /// Master_ExpirePlaytimer does not fire during the interrupt.
        /// </summary>
        private void InterruptPlayout(IExecution execution, InterruptState interruptState, IExecution futureExecution)
        {
            SetIsInterrupted();
            Logger.Debug($"Interrupting with [{execution.ExecutionPriority}]");

            _mediaInterrupter.Interrupt(execution, interruptState, futureExecution, CurrentExecution?.ExecutionPriority);

            _masterStuff?.playExpiredTimer?.Stop();
        }

        private IExecution InterruptWithQueuedSpot(IExecution futureExecution, ExecutionPriority priority)
        {
            SetIsInterrupted();
            return _mediaInterrupter.InterruptWithQueuedSpot(futureExecution, priority);
        }

        /// <summary>
        /// On a slave it sets the flag and stops the play-expiry timer, zeroing the last queued
        /// length so RestartPlayExpiredTimer does nothing until a new spot is queued; this waits
        /// for _masterSlaveSwitchLock. On a clock-sync master it stops the clock timer and sets the
        /// flag; other masters change nothing here.
        /// </summary>
        private void SetIsInterrupted()
        {
            if (MasterSlaveState == MasterSlaveState.Slave)
            {
                try
                {
                    if (!Monitor.TryEnter(_masterSlaveSwitchLock, 30000))
                    {
                        Logger.Error($"Did not stop queue play timer for interrupt after 30s : Still waiting after lock. Zone {View.ZoneID}");
                        Monitor.Enter(_masterSlaveSwitchLock);
                    }

                    lock (_isInterruptedLock)
                    {
                        _isInterrupted = true;
                        if (_slaveStuff?.masterPlayExpiredTimer != null)
                        {
                            _slaveStuff.masterPlayExpiredTimer.Stop();
                            _slaveStuff.lastQueuedDesignDurationMs = 0;
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(_masterSlaveSwitchLock);
                }

            }
            else
            {
                if (_enableClockSync)
                {
                    if (_masterStuff?.clockSyncTimer != null)
                    {
                        _masterStuff.clockSyncTimer.Stop();
                        lock (_isInterruptedLock)
                        {
                            _isInterrupted = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ends the interrupt. A master restarts its watch timer and, under player sync, broadcasts
        /// the None state and clears the flag. Under clock sync it moves the next target at least 2
        /// s ahead in whole spot lengths before restarting the clock timer. A slave clears the
        /// flag, stops the interrupt and rearms its play-expiry timer while holding both locks.
        /// </summary>
        private void StopInterrupt()
        {
            if (MasterSlaveState == MasterSlaveState.Master)
            {
                _mediaInterrupter.StopInterrupt();
                _masterStuff?.playExpiredTimer?.Start();

                if (_enablePlayerSync)
                {
                    Master_BroadcastInterrupt(InterruptState.None);
                    lock (_isInterruptedLock)
                    {
                        _isInterrupted = false;
                    }
                }
                if (_enableClockSync)
                {
                    if (_masterStuff?.clockSyncTimer != null)
                    {
                        lock(_masterStuff.clockSyncTimerLock)
                        {
                            while (_masterStuff.clockSyncNextTarget < DateTime.Now.AddSeconds(2))
                            {
                                _masterStuff.clockSyncNextTarget = _masterStuff.clockSyncNextTarget.AddMilliseconds(_masterStuff.clockSyncSpotLengthMs);
                            }

                            _masterStuff.clockSyncTimer.Start();
                        }
                        lock (_isInterruptedLock)
                        {
                            _isInterrupted = false;
                        }
                    }
                }
            }
            else
            {
                try
                {
                    if (!Monitor.TryEnter(_masterSlaveSwitchLock, 30000))
                    {
                        Logger.Error($"Did not restart queue play timer after interrupt after 30s : Still waiting after lock. ");
                        Monitor.Enter(_masterSlaveSwitchLock);
                    }


                    lock (_isInterruptedLock)
                    {
                        _isInterrupted = false;
                        _mediaInterrupter.StopInterrupt();
                        RestartPlayExpiredTimer();
                    }
                }
                finally
                {
                    Monitor.Exit(_masterSlaveSwitchLock);
                }
            }
        }

        #endregion

        #region Control Events

        /// <summary>
        /// Progress values are bit flags: every design event whose flags overlap the reported
        /// progress goes to the playlist service, which is how programmatic tracking URLs get
        /// requested. The progress is then passed to the proxy built in the constructor.
        /// </summary>
        private void HandleDesignEvents(object sender, OnExecutionProgressEventArgs e)
        {
            //Handle design events
            foreach (var designEvent in
                e.Execution.Design.DesignEvents.Where(x => (x.ExecutionProgress & e.Progress) != 0))
            {
                Logger.DebugFormat("View_OnExecutionProgress - Executing design event {0} - {1}",
                    e.Execution.Design.DesignID, e.Progress.ToString());
                _playlistService.HandleDesignEvent(designEvent);
            }

            _quividiProxy.View_OnExecutionProgress(sender, e.Execution, e.Progress);
        }

        /// <summary>
        /// Masters only. Signals the queue thread once per execution, when it is playing with less
        /// than 12000 ms left and queue-ready is set: a 15000 ms spot signals after 3000 ms have
        /// played, and the flag on the progress state prevents a repeat. An execution that ends
        /// without having signaled is logged outside interrupt mode.
        /// </summary>
        private void HandleNextSpotQueueing(OnExecutionProgressEventArgs e)
        {
            //If in slave mode the queue thread is not running, so broadcasting is not done
            if (MasterSlaveState != MasterSlaveState.Master)
                return;

            lock (_queueMutex)
            {
                // WaitOne(0) tests queue-ready without blocking; the play thread sets it when a
                // spot starts and the queue thread clears it.
                if ((e.Progress & ExecutionProgress.Playing) != 0
                    && e.Execution.AdjustedDurationInMs - e.MillisecondsPlayed < 12000
                    && _masterStuff.syncEventQueueReady.WaitOne(0)
                    && (e.State.SignaledQueueNext == false) //Don't repeat the signal to queue next multiple times for the same execution.
                    )
                {
                    _masterStuff.syncEventQueueNext.Set();
                    e.State.SignaledQueueNext = true;
                }

                if (!e.State.Running
                    && !e.State.SignaledQueueNext
                    && !InterruptMode)
                {
                    Logger.Warn("Execution progress marked as execution done, but queue was never signaled");
                }
            }
        }

        private void View_OnExecutionProgress(object sender, OnExecutionProgressEventArgs e)
        {
            HandleDesignEvents(sender, e);
            var executionPriority = e.Execution.ExecutionPriority;
            HandleNextSpotQueueing(e);

            // Only Finished progress goes further. In clock-sync mode the play thread saves
            // playlogs and the clock timer drives plays, so completion stops here.
            if ((e.Progress & ExecutionProgress.Finished) == 0)
            {
                return;
            }

            if (_enableClockSync)
            {
                return;
            }

            lock (_designChangeLock)
            {
                if (!e.Execution.SkipSavingPlaylog)
                {
                    // CompletedConsumed makes the playlog be saved once per execution; later
                    // finished events count as duplicates.
                    if (!e.State.CompletedConsumed)
                    {
                        e.State.CompletedConsumed = true;
                        // A take-over execution logs its own source ID; other executions log the
                        // take-over ID appended to them, if any.
                        var takeOverID = e.Execution.InterruptSourceID != null
                                          && e.Execution.InterruptSource == InterruptSource.TakeOver
                            ? e.Execution.InterruptSourceID
                            : e.Execution.AppendTakeOverID;

                        SavePlaylog(e.Execution.Design.DesignID, e.Execution.Design.BundleID,
                        e.Execution.BookingID, View.ZoneID, takeOverID);
                    }
                    else
                    {
                        var count = Interlocked.Increment(ref duplicateCompletesCounter);
                        // Writes an entry only on the 1st, 9th, 99th and 9999th duplicate,
                        // reporting count+1 completions, so repeated duplicates do not flood the
                        // event log.
                        if (count < 2 || count == 9 || count == 99 || count == 9999)
                        {
                            ServiceManager.EventLogService.WriteEntry(PlaybackIssueEventSourceID, LogType.Error, Level.Warning, 7, string.Format("Completed event fired {0} times for {1}/{2}", count + 1, e.Execution?.Design?.URN, e.Execution?.BookingID), new Exception("Completed sent multiple times"));
                        }
                    }
                }


                // A finished non-regular execution in interrupt mode repeats: a new execution of
                // the same bundle plays through the queued path when possible, otherwise through
                // PerformInterrupt. Assigning Properties shares the execution's dictionary rather
                // than copying it.
                if (InterruptMode && executionPriority != ExecutionPriority.Regular)
                {
                    var execution = GetExecution(e.Execution.DurationS, e.Execution.Design.BundleID);
                    var interrupt = new Interrupt
                    {
                        InterruptBundleID = e.Execution.Design.BundleID,
                        DurationInSeconds = e.Execution.DurationS,
                        ExecutionPriority = e.Execution.ExecutionPriority,
                        InterruptSource = e.Execution.InterruptSource ?? InterruptSource.Dynamic,
                        InterruptSourceID = e.Execution.InterruptSourceID,
                        InterruptState = InterruptState.Video,
                        EmergencyMessage = e.Execution.EmergencyMessage,
                        TakeOverMessage = e.Execution.TakeOverMessage,
                        Properties = e.Execution.Properties
                    };

                    if (execution == null || !PerformQueuedInterrupt(interrupt, execution))
                        PerformInterrupt(interrupt, execution);

                }
                else if (executionPriority == ExecutionPriority.Regular && !InterruptMode)
                {
                    Logger.DebugFormat("View_OnExecutionProgress - Setting syncEventPlayNext after {0} has played.", e.Execution.Design.DesignID);
                    // A finished regular spot releases the master play thread for the next queued
                    // spot.
                    if (MasterSlaveState == MasterSlaveState.Master)
                    {
                        _masterStuff.syncEventPlayNext.Set();

                    }
                }
            }
        }

        /// <summary>
        /// Logs a playback error under the playback-issue source with design and booking when the
        /// design is known, and under the presenter's own source otherwise.
        /// </summary>
        private void View_OnExecutionError(object sender, OnExecutionErrorEventArgs e)
        {
            if (e.Execution?.Design != null)
            {
                var message = string.Format("Spot playback error [{0}]", e.Execution.Design.DesignID);
                Logger.Debug(message, e.Error);
                ServiceManager.EventLogService.WriteEntry(PlaybackIssueEventSourceID, LogType.Error, Level.Warning,
                    5, string.Empty, e.Execution.Design.DesignID, View.ZoneID,
                    e.Execution.BookingID, e.Error);
            }
            else
            {
                var message = "Spot playback error";
                Logger.Debug(message, e.Error);
                ServiceManager.EventLogService.WriteEntry(EventSourceID, LogType.Error, Level.Warning, message, e.Error);
            }
        }
        /// <summary>
        /// Skips the default file and the fallback bundle. The time is taken on the calling thread
        /// and the write runs on the thread pool, so callers that hold locks do not wait for it.
        /// </summary>
        private static void SavePlaylog(Guid designIDForPlaylog, Guid? bundleID, Guid? bookingID, Guid zoneID, Guid? takeOverID)
        {
            if (designIDForPlaylog == LibraryService.DefaultFileID || bundleID == LibraryService.FallbackBundleID)
                return;

            DateTime playLogDateTime = DateTime.Now;
            ThreadPool.QueueUserWorkItem(delegate (object ts)
            {
                ServiceManager.LibraryService.SavePlayLog(new PlayLog(designIDForPlaylog, playLogDateTime,
                    bookingID, zoneID, takeOverID));
            });
        }

        #endregion

        #region Playlist Generation and Queueing

        /// <summary>
        /// Requests a new playlist to be generated as of now. Should be launched from a master zone because it also handles telling slave zones to generate a playlist.
        /// </summary>
        /// <param name="timeoutMs">Max amount of time to wait for the playlist to be generated, in milliseconds. The default is 5 secs, and playback is still unaffected if reached. Debug messages are sent if reached.</param>
        private void GeneratePlaylist(TorroRen.Playlist.EventArgs.GeneratePlaylistEventArgs eventArgs, bool isSlaveZone, int timeoutMs = 5000)
        {
            // A TryEnter with no wait picks a single caller to start the generation thread; every
            // caller, winner or not, then waits up to timeoutMs for the ready signal. The winner
            // also joins the thread for up to 5 s before releasing the mutex. A timeout is only
            // logged, and callers go on with whatever the playlist holds.
            var lockTaken = Monitor.TryEnter(_threadPlaylistMutex, 0);
            try
            {
                if (lockTaken)
                {
                    StartGenerationPlaylistThread(eventArgs, isSlaveZone);
                }
                if (!_playlistGenerationNotifier.WaitOne(timeoutMs))
                {
                    Logger.DebugFormat($"Failed to generate the playlist within {timeoutMs} ms.");
                }
                if (lockTaken)
                {
                    _threadPlaylist.Join(5000);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_threadPlaylistMutex);
                }
            }
        }

        private void StartGenerationPlaylistThread(TorroRen.Playlist.EventArgs.GeneratePlaylistEventArgs eventArgs, bool isSlaveZone) //threadPlaylist run function and logic
        {
            // A new thread starts only if none is alive; the ready event is reset just before it
            // starts, so waiters block until this run sets it.
            if ((_threadPlaylist == null || !_threadPlaylist.IsAlive))
            {
                _playlistGenerationNotifier.Reset();
                _threadPlaylist = new Thread(t => Elnero.Playback.Client.Shared.Threading.ThreadStart(() =>
                {
                    InitializePlaylistVariableIfNeeded(isSlaveZone);
                    GenerateLoop_InsideThread(eventArgs, isSlaveZone, _playlist, _masterStuff);
                    _playlistGenerationNotifier.Set();
                }));
                _threadPlaylist.Name = string.Format("threadPlaylist [{0}]", View.ZoneID);
                _threadPlaylist.IsBackground = true;
                _threadPlaylist.Start();
            }
        }

        /// <summary>
        /// Slave generation always starts from an empty playlist.
        /// </summary>
        private void InitializePlaylistVariableIfNeeded(bool isSlaveZone)
        {
            if (_playlist == null)
            {
                _playlist = new ThreadSafeList<ISpot>();
            }
            else if (isSlaveZone)
            {
                _playlist.Clear();
            }
        }

        /// <summary>
        /// Generates a new playlist. Should be called inside a different thread than the presenter thread.
        /// </summary>
        private void GenerateLoop_InsideThread(TorroRen.Playlist.EventArgs.GeneratePlaylistEventArgs eventArgs, bool isSlaveZone, ThreadSafeList<ISpot> playlist, MasterStuff masterStuff)
        {
            // In clock-sync mode the regenerator fills the playlist; if the playlist stays empty,
            // the clock timer is still set up with a 15000 ms spot length.
            if (_enableClockSync)
            {
                _masterStuff.clockSyncPlaylistRegenerator.GenerateLoop(eventArgs, playlist);

                if (!_playlist.Any())
                {
                    SetupClockSyncTimer(15000);
                }
                return;
            }

            // Otherwise the spots for this zone and time are appended and their display times
            // estimated, and a slave adds a 15 second default spot at the end.
            var generatedLoop = _playlistService.GenerateLoop(eventArgs.AsOfDateTime, View.ZoneID, View.OriginalSize, isSlaveZone, _enableClockSync, _masterStuff?.loopIterationNumber, _enableClockSync);

            _playlist.AddRange(generatedLoop.Spots);
            this.RecalculatePlaylistEstimatedDisplayTimes();
            if (isSlaveZone)
            {
                var defaultSpot = _playlistService.GetDefaultSpot(15, View.OriginalSize);
                _playlist.Add(defaultSpot);
            }
            if (_masterStuff != null)
            {
                _masterStuff.currentLoop = generatedLoop;
            }

            // A player-sync master tells slaves to regenerate only when at least one spot yields a
            // playable execution; PeekExecution is used for that check.
            if (_enablePlayerSync
                && !isSlaveZone
                && _playlist.Count > 0)
            {
                var playlistHasPlayableItem = false;
                foreach (var spot in _playlist)
                {
                    if (spot.PeekExecution(_designSelector) != null)
                    {
                        playlistHasPlayableItem = true;
                        break;
                    }
                }
                if (playlistHasPlayableItem)
                {
                    Logger.InfoFormat("Broadcasting playlist.", View.ZoneID.ToString());
                    Master_BroadcastGeneratePlaylist();
                }
                else
                {
                    Logger.InfoFormat("No design to play, not broadcasting the playlist.", View.ZoneID.ToString());
                }
            }
        }
        #endregion

        #region BasePresenter Overrides
        /// <summary>
        /// Removes the service event handlers and waits up to 25 s for the playlist thread, then
        /// aborts the receive thread and closes the socket, which ends ReceiveData; errors here are
        /// logged.
        /// </summary>
        public override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _mediaInterrupter.Dispose();
                ServiceManager.ManagementService.OnInterruptCommand -= ManagementService_OnInterruptCommand;
                ServiceManager.TakeOverService.OnRunTakeOver -= TakeOverService_OnRunTakeOver;
                ServiceManager.TakeOverService.OnPrepareTakeOver -= TakeOverService_OnPrepareTakeOver;
                ServiceManager.EmergencyMessageService.OnRunEmergency -= EmergencyService_OnRunEmergency;
                ServiceManager.EmergencyMessageService.OnPrepareEmergency -= EmergencyService_OnPrepareEmergency;

                if ((_threadPlaylist != null)
                    && _threadPlaylist.IsAlive
                    && !_threadPlaylist.Join(TimeSpan.FromSeconds(25)))
                {
                    try
                    {
                        Logger.Warn("Failed to join threadplaylist. ");
                    }
                    catch { }
                }
            }

            try
            {
                if ((_receiveThread != null))
                {
                    _receiveThread.Abort();
                }
                if ((_udpReceiver != null))
                {
                    _udpReceiver.Close();
                }

                _quividiProxy?.Dispose();
            }
            catch (Exception formIsDisposedException)
            {
                try
                {
                    Logger.Warn("Error in dispose ZonePresenter when closing socket",
                        formIsDisposedException);
                }
                catch { }
            }

            base.Dispose(disposing);
        }

        #endregion

        /// <summary>
        /// Parameters of one interrupt request, built from take-over, emergency, management or
        /// completion events and copied onto executions by PrepareInterruptExecution.
        /// </summary>
        private class Interrupt
        {
            private Dictionary<string, object> _properties;

            public Guid InterruptBundleID { get; set; }

            public int DurationInSeconds { get; set; }

            public ExecutionPriority ExecutionPriority { get; set; }

            public InterruptSource InterruptSource { get; set; }

            public Guid? InterruptSourceID { get; set; }

            public Dictionary<string, object> Properties
            {
                // Created on first read, so object initializers can add entries without assigning
                // a dictionary.
                get { return _properties ?? (_properties = new Dictionary<string, object>()); }
                set { _properties = value; }
            }

            public InterruptState InterruptState { get; set; }

            public global::Player.Core.Services.EmergencyMessage.Models.EmergencyMessage EmergencyMessage { get; set; }

            public global::Player.Core.Services.TakeOverMessage.Models.TakeOverMessage TakeOverMessage { get; set; }
        }
    }
}
