/*
 * Tests the player's core services. Each test hands a lambda to the shared Player fixture's Run,
 * which runs it inside the player, and then asserts on the value or tuple it returns. The fixture,
 * and with it the database and configuration, is shared by every test in the class. Tests that
 * change the schema version or a default value therefore put it back, and event and task tests key
 * their rows by fresh GUIDs. Dispatch imitates a check-in by filling a RequestDispatcher from the
 * fake Cms and calling NetworkService's private DispatchResponses by reflection. The management
 * tests connect to the management port over TCP.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Agatha.Common;
using Elnero.Playback.Client.Shared.EventLog.Enumerations;
using Elnero.Playback.Client.Shared.Enumerations;
using Elnero.Playback.Client.Shared.Extensions;
using Newtonsoft.Json;
using TorroRen.Common;
using TorroRen.Client.ManagementCommandHandles;
using TorroRen.Configuration;
using TorroRen.Database;
using TorroRen.GUI;
using LayoutService = TorroRen.Layout.LayoutService;
using TorroRen.Management;
using TorroRen.Network;
using TorroRen.ServiceStack;
using TorroRen.Tasks;
using Xunit;

namespace Tests.Core
{
    /// <summary>
    /// The player's core services, all through one ServiceManager started as the player starts it (see Player).
    /// </summary>
    public class CoreServicesTests : IClassFixture<Player>
    {
        /// <summary>
        /// Each name is looked up with ServiceManager.Get(string). A test fails if a name is
        /// missing, or if its service implements IInitialiseService but is absent from
        /// Player.Remote.Initialised.
        /// </summary>
        private static readonly string[] DefaultServices =
        {
            "DatabaseService", "EventLogService", "ConfigurationService", "PlayerService", "NetworkService", "DownloadService",
            "ForwardAndStoreService", "DynamicContentRefreshService", "ManagementService", "OperatingTimesService", "LayoutService",
            "PlaylistService", "EmergencyMessageService", "TakeOverService", "LibraryService", "TaskService", "DeploymentService",
            "AdServerConfigurationService"
        };

        private readonly Player _player;

        public CoreServicesTests(Player player)
        {
            _player = player;
        }

        /// <summary>
        /// Reads the version row that migration writes; 83 is expected after a migration from an
        /// empty file.
        /// </summary>
        private static int SchemaVersion()
        {
            using (var dalc = ServiceManager.DatabaseService.CreateDalc())
                return dalc.Query<int>("select Value from CoreMetadata where Property = 'Database.SchemaVersion'");
        }

        private static void Execute(string sql)
        {
            using (var dalc = ServiceManager.DatabaseService.CreateDalc())
                dalc.Execute(sql);
        }

        /// <summary>
        /// A cast lets tests call GetRequest and OnResponse directly, as a check-in would. A
        /// service that does not implement IRequestResponseService throws InvalidCastException
        /// here.
        /// </summary>
        private static IRequestResponseService Service<T>() where T : class, IService => (IRequestResponseService)ServiceManager.Get<T>();

        /// <summary>The check-in's dispatch of the responses a fake CMS gives, one per request added.</summary>
        private static bool Dispatch(CheckInType type, params Response[] responses)
        {
            // The Cms ignores the requests and returns the whole array. One PlayerRequest per
            // response gives the dispatcher as many requests as responses, and with no responses
            // (as in the Minimal check-ins) it holds none.
            using (var dispatcher = new RequestDispatcher(new Cms(responses)))
            {
                for (var i = 0; i < responses.Length; i++)
                    dispatcher.Add(new PlayerRequest());
                // DispatchResponses is private and static, so it is invoked by reflection. Any
                // exception it throws arrives wrapped in a TargetInvocationException (see the
                // error test).
                return (bool)typeof(NetworkService).GetMethod("DispatchResponses", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { dispatcher, type });
            }
        }

        /// <summary>Writes an event entry from a new source; returns the source.</summary>
        private static Guid WriteEvent()
        {
            // A fresh source GUID keeps the count from Events apart from entries that other tests
            // leave in the shared database.
            var source = Guid.NewGuid();
            ServiceManager.EventLogService.RegisterSource(source, "test");
            ServiceManager.EventLogService.WriteEntry(source, LogType.Application, Level.Warning, "hello");
            return source;
        }

        /// <summary>The entries of source the database holds.</summary>
        private static int Events(Guid source)
        {
            using (var dalc = ServiceManager.DatabaseService.CreateDalc())
                return dalc.Query<int>("select count(*) from CoreEventLog where SourceID = @ID", dalc.CreateInParameter("@ID", DbType.Guid, source).AsEnumerable());
        }

        private static IRequestResponseService EventLogs => Service<TorroRen.EventLog.EventLogService>();

        private static TaskLog RunTask(string parameters)
        {
            var id = Guid.NewGuid();
            // Immediately asks the task service to run the task without waiting for a schedule.
            Service<TaskService>().OnResponse(new TaskResponse
            {
                Tasks = new List<Task> { new Task { TaskInstanceID = id, TaskID = "ConfigurationSetValue", Immediately = true, Parameters = parameters } }
            });
            TaskLog log = null;
            // Polls up to 100 times, 50 ms apart, which is about 5 s. Each round builds the next
            // task request until it carries a log for this instance. If none appears, the result
            // is null, and the caller's read of Status fails.
            for (var i = 0; i < 100 && log == null; i++, Thread.Sleep(50))
                log = ((TaskRequest)Service<TaskService>().GetRequest()).TaskLogs.SingleOrDefault(l => l.TaskInstanceID == id);
            return log;
        }

        [Fact]
        public void ServiceManagerCreatesAndInitialisesAllDefaultServices()
        {
            // An empty array means every default service exists and each initialisable one has run
            // its Initialise.
            Assert.Empty(_player.Run(() => DefaultServices.Where(n => ServiceManager.Get(n) == null
                || (ServiceManager.Get(n) is IInitialiseService && !Player.Remote.Initialised.Contains(n))).ToArray()));
        }

        [Fact]
        public void MigrateOnEmptyFileReachesLastSchemaVersion()
        {
            Assert.Equal(83, _player.Run(SchemaVersion));
        }

        [Fact]
        public void NextStartKeepsTheMigratedDatabase()
        {
            var (version, value) = _player.Run(() =>
            {
                // A value is stored before a fresh DatabaseService initialises the same file. The
                // value must still be there afterwards, which shows that a second start neither
                // recreates nor remigrates the database.
                ServiceManager.ConfigurationService.SetValue("Tests.Core", "Kept", "yes");
                ((IInitialiseService)new DatabaseService()).Initialise();
                return (SchemaVersion(), ServiceManager.ConfigurationService.GetValue("Tests.Core", "Kept"));
            });

            Assert.Equal((83, "yes"), (version, value));
        }

        [Fact]
        public void DatabaseOfANewerSchemaIsRefused()
        {
            var error = _player.Run(() =>
            {
                // 85 is above the 83 that migration reaches, so Initialise must refuse the
                // database. The finally block restores 83 whether or not it threw, so later tests
                // still find a usable database.
                Execute("update CoreMetadata set Value = '85' where Property = 'Database.SchemaVersion'");
                try
                {
                    ((IInitialiseService)new DatabaseService()).Initialise();
                    return null;
                }
                catch (Exception e)
                {
                    return e.Message;
                }
                finally
                {
                    Execute("update CoreMetadata set Value = '83' where Property = 'Database.SchemaVersion'");
                }
            });

            Assert.Equal("Database schema version 85 is too high", error);
        }

        [Fact]
        public void DefaultConfigurationIsImportedAndCustomConfigurationOverridesIt()
        {
            // Expected values, in order: the default check-in interval "60", the default endpoint
            // URL, the custom management port (equal to the fixture's ManagementPort), null for a
            // missing key, and the given fallback for a missing key.
            var values = _player.Run(() => new[]
            {
                ServiceManager.ConfigurationService.GetValue("TorroRen.Network", "NetworkService.CheckInIntervalSeconds"),
                ServiceManager.ConfigurationService.GetValue("TorroRen.Network", "NetworkService.DefaultEndpointUrl"),
                ServiceManager.ConfigurationService.GetIntValue("TorroRen.Management", "TorroRen.Management.Port", 0).ToString(),
                ServiceManager.ConfigurationService.GetValue("TorroRen.Network", "NoSuchKey"),
                ServiceManager.ConfigurationService.GetValue("TorroRen.Network", "NoSuchKey", "fallback")
            });

            Assert.Equal(new[] { "60", "http://127.0.0.1:9", _player.ManagementPort.ToString(), null, "fallback" }, values);
        }

        [Fact]
        public void ValueSetAtRunTimeOutlivesTheDefaultImportOfTheNextStart()
        {
            var value = _player.Run(() =>
            {
                // A restarted ConfigurationService imports the defaults again, yet it must keep
                // the run-time value 120. Setting 60 afterwards restores the default that the
                // import test expects.
                ServiceManager.ConfigurationService.SetValue("TorroRen.Network", "NetworkService.CheckInIntervalSeconds", "120");
                var restarted = new ConfigurationService();
                ((IInitialiseService)restarted).Initialise();
                var kept = restarted.GetValue("TorroRen.Network", "NetworkService.CheckInIntervalSeconds");
                ServiceManager.ConfigurationService.SetValue("TorroRen.Network", "NetworkService.CheckInIntervalSeconds", "60");
                return kept;
            });

            Assert.Equal("120", value);
        }

        [Fact]
        public void EventEntryIsUploadedThenPruned()
        {
            var (sent, named, left) = _player.Run(() =>
            {
                EventLogs.OnResponse(new EventLogResponse { Logged = long.MaxValue }); // earlier entries, so the upload budget takes this one
                var source = WriteEvent();
                // Builds the upload batch; Single fails if this entry is missing or appears twice.
                var request = (EventLogRequest)EventLogs.GetRequest();
                var entry = request.EventLogs.Single(e => e.SourceID == source);
                // Acknowledging the entry's own LoggedUtc must prune it, so Events then gives 0.
                EventLogs.OnResponse(new EventLogResponse { Logged = entry.LoggedUtc });
                return (entry.Data, request.EventSources.Any(s => s.SourceID == source && s.Name == "test"), Events(source));
            });

            Assert.Equal(("hello", true, 0), (sent, named, left));
        }

        [Fact]
        public void FailedUploadPrunesNothing()
        {
            Assert.Equal(1, _player.Run(() =>
            {
                var source = WriteEvent();
                // Setting Exception marks the upload as failed, so even a Logged of long.MaxValue
                // must leave the entry, and the count stays 1.
                EventLogs.OnResponse(new EventLogResponse { Logged = long.MaxValue, Exception = new ExceptionInfo() });
                return Events(source);
            }));
        }

        [Fact]
        public void TaskFromTaskResponseRunsAndLogsItsStatusUntilTheServerHasLoggedIt()
        {
            var (status, value, left) = _player.Run(() =>
            {
                // ConfigurationSetValue stores Value under Name and Key, which is why
                // Tests.Core/Task reads "done" afterwards.
                var log = RunTask("{\"Name\":\"Tests.Core\",\"Key\":\"Task\",\"Value\":\"done\"}");
                // Acknowledging the log's Ran time must drop the log from the next request, hence
                // a count of 0. Status 0 is the success status.
                Service<TaskService>().OnResponse(new TaskResponse { Logged = log.Ran });
                return (log.Status, ServiceManager.ConfigurationService.GetValue("Tests.Core", "Task"),
                    ((TaskRequest)Service<TaskService>().GetRequest()).TaskLogs.Count(l => l.TaskInstanceID == log.TaskInstanceID));
            });

            Assert.Equal((0, "done", 0), (status, value, left));
        }

        [Fact]
        public void TaskMissingARequiredParameterLogsFailed()
        {
            var (status, exception) = _player.Run(() =>
            {
                // Without Key the task fails: status 1, with the missing parameter named in the
                // exception.
                var log = RunTask("{\"Name\":\"Tests.Core\",\"Value\":\"done\"}");
                return (log.Status, log.Exception);
            });

            Assert.Equal(1, status);
            Assert.Contains("Required parameter [Key] not found", exception);
        }

        [Fact]
        public void DispatchResponsesHandsEachResponseToItsServiceAndSkipsMissingOnes()
        {
            var (pruned, saved) = _player.Run(() =>
            {
                var source = WriteEvent();
                var task = Guid.NewGuid();
                // Only the event log and task services get a response. The other services get none
                // and must be skipped, yet both given responses must take effect: the entry is
                // pruned and the task is stored in CoreTasks.
                Dispatch(CheckInType.Core,
                    new EventLogResponse { Logged = long.MaxValue },
                    new TaskResponse { Tasks = new List<Task> { new Task { TaskInstanceID = task, TaskID = "ConfigurationGetValue", Immediately = true,
                        Parameters = "{\"Name\":\"Tests.Core\",\"Key\":\"Task\"}" } } });
                using (var dalc = ServiceManager.DatabaseService.CreateDalc())
                    return (Events(source) == 0, dalc.Query<int>("select count(*) from CoreTasks where TaskInstanceID = @ID",
                        dalc.CreateInParameter("@ID", DbType.Guid, task).AsEnumerable()) == 1);
            });

            Assert.Equal((true, true), (pruned, saved));
        }

        [Fact]
        public void ResponseMarkedAsErrorIsNotHandedToItsService()
        {
            var (error, left) = _player.Run(() =>
            {
                var source = WriteEvent();
                try
                {
                    // A response carrying an Exception makes DispatchResponses throw rather than
                    // pass the response to the event log service.
                    Dispatch(CheckInType.Core, new EventLogResponse { Logged = long.MaxValue, Exception = new ExceptionInfo { Message = "refused" } });
                    return (null, Events(source));
                }
                catch (TargetInvocationException e)
                {
                    // The reflection wrapper's inner exception is the DispatchResponseException,
                    // and its own inner exception carries the CMS message "refused". The entry
                    // count stays 1 because nothing was pruned.
                    return (e.InnerException.GetType().Name + ": " + e.InnerException.InnerException.Message, Events(source));
                }
            });

            Assert.StartsWith("DispatchResponseException: ", error);
            Assert.Contains("refused", error);
            Assert.Equal(1, left);
        }

        [Fact]
        public void DispatchResponsesTellsWhetherTheConfigurationWasUpdatedByHand()
        {
            var (bySelf, byHand, afterReset) = _player.Run(() =>
            {
                // A change made through ConfigurationService does not count as by hand, so the
                // first Minimal dispatch returns false.
                ServiceManager.ConfigurationService.SetValue("Tests.Core", "Hand", "no");
                var self = Dispatch(CheckInType.Minimal);
                // An update made straight in the database counts as by hand even when it leaves
                // the value unchanged. ResetCoreConfigurationManualUpdateFlag then clears the flag
                // again.
                Execute("update CoreConfiguration set Value = Value where Key = 'Tests.Core'");
                var hand = Dispatch(CheckInType.Minimal);
                ConfigurationService.ResetCoreConfigurationManualUpdateFlag();
                return (self, hand, Dispatch(CheckInType.Minimal));
            });

            Assert.Equal((false, true, false), (bySelf, byHand, afterReset));
        }

        [Theory]
        [InlineData("info\n", "^{\"Status\":\"success\",\"Details\":\"HardwareKey : .*, MAC: .*, LastCheckInUtc: .*\"}$", null)]
        [InlineData("interrupt;Video", "^{\"Status\":\"success\",\"Details\":\"Executing OnZoneCommand\"}$", InterruptState.Video)]
        [InlineData("interrupt;nonsense", "^{\"Status\":\"error\",\"Details\":\"Unknown interrupt state\"}$", null)]
        [InlineData("nonsense", "^{\"Status\":\"success\",\"Details\":null}$", null)]
        public void ManagementCommandAnswersOnItsPort(string command, string reply, InterruptState? interrupt)
        {
            // The last interrupt is cleared first, so a value left by an earlier case cannot pass
            // a case that expects null.
            _player.Run(() => Player.Remote.LastInterrupt = null);
            using (var client = new TcpClient("127.0.0.1", _player.ManagementPort))
            using (var stream = client.GetStream())
            {
                var bytes = Encoding.ASCII.GetBytes(command);
                stream.Write(bytes, 0, bytes.Length);
                // ReadToEnd returns only once the player closes the connection, so the pattern is
                // matched against the whole reply.
                Assert.Matches(reply, new StreamReader(stream, Encoding.ASCII).ReadToEnd());
            }

            Assert.Equal(interrupt, _player.Run(() => Player.Remote.LastInterrupt));
        }

        [Fact]
        public void ManagementPortIsClosedToOtherHosts()
        {
            // Picks the first non-loopback IPv4 address of this host; First throws if the host has
            // none.
            var address = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
                .First(a => a.AddressFamily == AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(a));
            // Connecting through a non-loopback address must be refused, because the management
            // port listens only on loopback.
            Assert.Throws<SocketException>(() => new TcpClient().Connect(address, _player.ManagementPort));
        }

        [Fact]
        public void CheckInTheServerAsksToSkipLeavesTheLayoutUntilTheNextOne()
        {
            var (skipped, applied) = _player.Run(() =>
            {
                var face = Guid.NewGuid();
                // Builds a check-in of a PlayerResponse with the skip flag and a LayoutResponse
                // holding one new face.
                Response[] CheckIn(bool skip) => new Response[]
                {
                    new PlayerResponse { SkipProcessingOfCheckIn = skip, PlayerVariables = new List<PlayerVariable>() },
                    new LayoutResponse { Faces = new List<Face> { new Face { FaceID = face, Width = 640, Height = 360, Zones = new List<Zone>() } } }
                };
                bool Stored() => ServiceManager.Get<LayoutService>().GetLayoutIncludingFacesOutsideOperatingHours().Faces.ContainsKey(face);
                // With the skip flag set, the layout in the same batch must not be stored; the
                // next check-in without the flag stores it.
                Dispatch(CheckInType.Core, CheckIn(true));
                var stored = Stored();
                Dispatch(CheckInType.Core, CheckIn(false));
                return (stored, Stored());
            });

            Assert.Equal((false, true), (skipped, applied));
        }

        [Fact]
        public void PlayoutInfoTellsTheMasterOfASyncGroup()
        {
            var details = _player.Run(() =>
            {
                Guid face = Guid.NewGuid(), zone = Guid.NewGuid();
                // DaysOfWeek 127 sets all seven low bits, and 0 to 86400 seconds spans the whole
                // day, so the face is always inside its operating times.
                Dispatch(CheckInType.Core, new OperatingHoursResponse { OperatingTimes = new List<OperatingTime>
                    { new OperatingTime { OperatingTimeID = Guid.NewGuid(), FaceID = face, StartTimeS = 0, DurationS = 86400, DaysOfWeek = 127 } } });
                Dispatch(CheckInType.Core, new LayoutResponse { Faces = new List<Face> { new Face { FaceID = face, Width = 640, Height = 360, Zones = new List<Zone>
                    { new Zone { ZoneID = zone, Width = 640, Height = 360, EnableSynchronization = true, SynchronizationGroupName = "group" } } } } });
                // As the zone's presenter does once it is elected master.
                ServiceManager.Get<LayoutService>().SetZoneMasterSlaveState(zone, MasterSlaveState.Master);
                // GUIService is registered only when it is absent, because the class fixture is
                // shared between tests.
                if (ServiceManager.Get<GUIService>() == null)
                    ServiceManager.RegisterService<GUIService>();
                // The handler fills status, whose Details are serialised to JSON so the test can
                // match "isMaster":true.
                new PlayoutInfoManagementCommandHandler().Handle("playoutinfo", new string[0], out var status);
                return JsonConvert.SerializeObject(status.Details);
            });

            Assert.Matches("\"isMaster\":true", details);
        }
    }

    /// <summary>A CMS that answers each batch with the given responses.</summary>
    internal class Cms : IRequestProcessor
    {
        private readonly Response[] _responses;

        public Cms(Response[] responses)
        {
            _responses = responses;
        }

        /// <summary>
        /// Every batch gets the same array, whatever requests it holds and however many.
        /// </summary>
        public Response[] Process(params Request[] requests) => _responses;

        /// <summary>
        /// One-way requests are dropped.
        /// </summary>
        public void ProcessOneWayRequests(params OneWayRequest[] requests)
        {
        }

        public void Dispose()
        {
        }
    }
}
