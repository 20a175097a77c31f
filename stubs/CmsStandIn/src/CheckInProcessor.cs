// Stand-in for the CMS (check-in server and media storage); the CMS is a server that commands other machines and is
// not rebuilt. This file answers the player's requests from the scenario: one response per request, in request
// order, each of the response class the player's service reads; lists the scenario leaves empty are empty, never
// null. It logs what each request carried (hardware key, displays, play logs, event log entries, task logs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Agatha.Common;
using Elnero.Playback.Client.Shared.Logging;
using TorroRen.Common;

namespace CmsStandIn
{
    public class CheckInProcessor
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(CheckInProcessor));

        private readonly object mutex = new object();
        private readonly string folder;
        /// <summary>Tasks whose log came back: they are not sent again.</summary>
        private readonly HashSet<Guid> loggedTasks = new HashSet<Guid>();

        public CheckInProcessor(string folder)
        {
            this.folder = folder;
        }

        /// <summary>The scenario as of now (read again for each batch, so edits apply to the next check-in).</summary>
        public Scenario LoadScenario()
        {
            return Scenario.Load(folder, DateTime.UtcNow);
        }

        public Response[] Process(string transport, Request[] requests)
        {
            lock (mutex)
            {
                Scenario scenario = null;
                Exception scenarioError = null;
                try
                {
                    scenario = LoadScenario();
                }
                catch (Exception e)
                {
                    scenarioError = e;
                    Logger.Error("The scenario cannot be read: " + e.Message);
                }

                Logger.InfoFormat("[{0}] {1} request(s): {2}", transport, requests.Length, string.Join(", ", requests.Select(r => r == null ? "null" : r.GetType().Name)));
                var responses = new Response[requests.Length];
                for (int i = 0; i < requests.Length; i++)
                {
                    var request = requests[i];
                    try
                    {
                        if (scenarioError != null)
                        {
                            throw scenarioError;
                        }
                        responses[i] = Answer(scenario, request);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(string.Format("[{0}] {1} failed: {2}", transport, request == null ? "null" : request.GetType().Name, e.Message));
                        var failed = EmptyResponseFor(request);
                        failed.Exception = new ExceptionInfo(e);
                        failed.ExceptionType = ExceptionType.Unknown;
                        responses[i] = failed;
                    }
                    Stamp(responses[i], request);
                }
                return responses;
            }
        }

        /// <summary>One-way requests (the check-in acknowledgement) are taken without reply.</summary>
        public void ProcessOneWay(string transport, OneWayRequest[] requests)
        {
            lock (mutex)
            {
                foreach (var request in requests)
                {
                    var ack = request as PlayerCheckinAckRequest;
                    if (ack != null)
                    {
                        Logger.InfoFormat("[{0}] PlayerCheckinAckRequest from player {1}: IsFullCheckin={2}", transport, ack.PlayerID, ack.IsFullCheckin);
                    }
                    else
                    {
                        Logger.InfoFormat("[{0}] {1} (one-way), taken without reply", transport, request == null ? "null" : request.GetType().Name);
                    }
                }
            }
        }

        /// <summary>The file a FileRequest (Cloud Extender download) asks for, or null.</summary>
        public string FindFile(FileRequest request, StorageServer storage)
        {
            var scenario = LoadScenario();
            string path;
            if (scenario.DesignFiles.TryGetValue(request.FileID, out path))
            {
                return path;
            }
            if (request.SourceUri != null && storage != null)
            {
                path = storage.Resolve(scenario, request.SourceUri.AbsolutePath);
                if (path != null)
                {
                    return path;
                }
            }
            var design = scenario.Designs.FirstOrDefault(d => string.Equals(d.URN, request.URN, StringComparison.OrdinalIgnoreCase));
            if (design != null)
            {
                return scenario.DesignFiles[design.DesignID];
            }
            if (scenario.UpdateFile != null && request.FileType == FileType.Update)
            {
                return scenario.UpdateFile;
            }
            return null;
        }

        private Response Answer(Scenario s, Request request)
        {
            if (request is PlayerRequest) return Player(s, (PlayerRequest)request);
            if (request is LayoutRequest) return Layout(s, (LayoutRequest)request);
            if (request is PlaylistRequest) return Playlist(s);
            if (request is LibraryRequest) return Library(s, (LibraryRequest)request);
            if (request is EventLogRequest) return EventLog((EventLogRequest)request);
            if (request is TaskRequest) return Tasks(s, (TaskRequest)request);
            if (request is ExtensionRequest) return Extension(s, (ExtensionRequest)request);
            if (request is FileRequest) return File(s, (FileRequest)request);
            if (request is HttpGetRequest) return HttpGet((HttpGetRequest)request);
            if (request is VastRequest) return Vast((VastRequest)request);
            if (request is DynamicContentRefreshRequest) return DynamicContentRefresh(s, (DynamicContentRefreshRequest)request);
            if (request is AdProviderAdGenericRequest) return Log(request, new AdProviderAdResponse { Ads = new List<AdDTO>() }, "no ads");

            // The rest differ only in the lists they carry; the player has two copies of some of these classes
            // (TorroRen.Common and Elnero.Splash.Player.*), answered each with its own response class.
            var response = EmptyResponseFor(request);
            var name = request.GetType().Name;
            switch (name)
            {
                case "DynamicContentRequest":
                    Set(response, "DynamicContent", s.DynamicContent);
                    Set(response, "DesignConditions", s.DesignConditions);
                    Set(response, "DesignScheduleItems", s.DesignScheduleItems);
                    return Log(request, response, string.Format("{0} dynamic content, {1} condition(s), {2} schedule item(s)", s.DynamicContent.Count, s.DesignConditions.Count, s.DesignScheduleItems.Count));
                case "EmergencyMessageRequest":
                    {
                        var designs = s.DesignsOfBundles(s.EmergencyMessages.Select(x => x.BundleID));
                        Set(response, "EmergencyMessages", s.EmergencyMessages);
                        SetDesigns(s, response, designs);
                        return Log(request, response, string.Format("{0} emergency message(s), {1} design(s)", s.EmergencyMessages.Count, designs.Count));
                    }
                case "TakeOverRequest":
                    {
                        var designs = s.DesignsOfBundles(s.TakeOvers.Select(x => x.BundleID).Concat(s.TakeOverEvents.Select(x => x.BundleID)));
                        Set(response, "TakeOverMessages", s.TakeOvers);
                        Set(response, "TakeOverEventMessages", s.TakeOverEvents);
                        SetDesigns(s, response, designs);
                        return Log(request, response, string.Format("{0} take-over(s), {1} take-over event(s), {2} design(s)", s.TakeOvers.Count, s.TakeOverEvents.Count, designs.Count));
                    }
                case "OperatingHoursRequest":
                    Set(response, "OperatingTimes", s.OperatingTimes);
                    return Log(request, response, string.Format("{0} operating time(s)", s.OperatingTimes.Count));
                case "AdServerConfigurationRequest":
                    Set(response, "AdServerConfigurations", s.AdServers);
                    return Log(request, response, string.Format("{0} ad server(s)", s.AdServers.Count));
                case "LocationAwarenessRequest":
                    Set(response, "LocationInfo", s.Location);
                    return Log(request, response, s.Location == null ? "no location" : "location of face " + s.Location.FaceID);
                case "ForwardAndStoreRequest":
                    Set(response, "ForwardAndStoreFiles", s.ForwardAndStoreFiles);
                    return Log(request, response, string.Format("{0} forward-and-store file(s)", s.ForwardAndStoreFiles.Count));
                case "UpdateRequest":
                    {
                        Set(response, "Version", s.UpdateVersion);
                        return Log(request, response, string.Format("player {0} on {1} {2} (host {3}, IP {4}, MAC {5}, key {6}) -> version {7}",
                            Get(request, "SoftwareVersion"), Get(request, "OS"), Get(request, "OSVersion"), Get(request, "HostName"), Get(request, "IPAddress"),
                            Get(request, "MACAddress"), Get(request, "HardwareKey"), s.UpdateVersion == null ? "none" : s.UpdateVersion.ToString()));
                    }
                default:
                    return Log(request, response, "nothing in the scenario for it");
            }
        }

        private Response Player(Scenario s, PlayerRequest request)
        {
            Logger.InfoFormat("PlayerRequest from player {0}: HardwareKey={1} MACAddress={2} APIVersion={3} MustCreateConfigurationTasks={4} LocalTime={5} UtcOffset={6}min",
                request.PlayerID, request.HardwareKey, request.MACAddress, request.APIVersion, request.MustCreateConfigurationTasks, request.LocalTime, request.UtcOffset);
            return Log(request, new PlayerResponse { SkipProcessingOfCheckIn = s.SkipProcessingOfCheckIn, PlayerVariables = s.PlayerVariables },
                string.Format("SkipProcessingOfCheckIn={0}, {1} player variable(s)", s.SkipProcessingOfCheckIn, s.PlayerVariables.Count));
        }

        private Response Layout(Scenario s, LayoutRequest request)
        {
            var displays = (request.Displays ?? Enumerable.Empty<Display>()).ToList();
            Logger.InfoFormat("LayoutRequest: {0} display(s){1}", displays.Count,
                string.Concat(displays.Select(d => string.Format(" [{0} {1}x{2}+{3}+{4}{5}]", d.DeviceName, d.Width, d.Height, d.X, d.Y, d.Primary ? " primary" : ""))));
            // A face or zone without a size takes that of the primary display (of the face).
            var primary = displays.FirstOrDefault(d => d.Primary) ?? displays.FirstOrDefault();
            foreach (var face in s.Faces)
            {
                if (face.Width == 0 || face.Height == 0)
                {
                    face.Width = primary != null ? primary.Width : 1920;
                    face.Height = primary != null ? primary.Height : 1080;
                }
                foreach (var zone in face.Zones.Where(z => z.Width == 0 || z.Height == 0))
                {
                    zone.Width = face.Width;
                    zone.Height = face.Height;
                }
            }
            return Log(request, new LayoutResponse { Faces = s.Faces }, string.Format("{0} face(s): {1}", s.Faces.Count,
                string.Join(", ", s.Faces.Select(f => string.Format("{0} {1}x{2} with {3} zone(s)", f.FaceID, f.Width, f.Height, f.Zones.Count)))));
        }

        private Response Playlist(Scenario s)
        {
            var now = Scenario.ToTimeT(s.NowUtc);
            var loops = s.ZoneLoops.Where(l => l.End > now).ToList();
            var loopIDs = new HashSet<Guid>(loops.Select(l => l.ZoneLoopID));
            var spots = s.ZoneLoopSpots.Where(x => loopIDs.Contains(x.ZoneLoopID)).ToList();
            var interruptOnly = s.InterruptOnlyBundles();
            var designs = s.Designs.Where(d => !interruptOnly.Contains(d.BundleID)).ToList();
            var designIDs = new HashSet<Guid>(designs.Select(d => d.DesignID));
            var response = new PlaylistResponse
            {
                ZoneLoops = loops,
                ZoneLoopSpots = spots,
                Designs = designs,
                DesignEvents = s.DesignEvents.Where(x => designIDs.Contains(x.DesignID)).ToList(),
                DesignContentCategories = s.DesignContentCategories.Where(x => designIDs.Contains(x.DesignID)).ToList(),
                ChannelSubLoops = s.ChannelSubLoops.Where(x => loopIDs.Contains(x.ZoneLoopID)).ToList()
            };
            return Log(new PlaylistRequest(), response, string.Format("{0} zone loop(s), {1} spot(s), {2} design(s): {3}", loops.Count, spots.Count, designs.Count,
                string.Join(", ", designs.Select(d => string.Format("{0} ({1} ms, md5 {2})", d.URN, d.DurationMs, d.Checksum)))));
        }

        private Response Library(Scenario s, LibraryRequest request)
        {
            var logs = request.PlayLogs ?? new List<PlayLog>();
            var plays = logs.Sum(l => l.Played == null ? 0 : l.Played.Count);
            Logger.InfoFormat("LibraryRequest: {0} play log(s), {1} play(s)", logs.Count, plays);
            foreach (var log in logs)
            {
                Logger.InfoFormat("  play log: design {0} ({1}) zone {2} booking {3} take-over {4} played {5} time(s): {6}",
                    log.DesignID, s.Describe(log.DesignID), log.ZoneID, log.BookingID, log.TakeOverID, log.Played == null ? 0 : log.Played.Count,
                    log.Played == null ? "" : string.Join(", ", log.Played.Select(t => FormatTimeT(t))));
            }
            // The latest play received: the player keeps only later plays.
            var played = logs.Where(l => l.Played != null).SelectMany(l => l.Played).DefaultIfEmpty(0).Max();
            return Log(request, new LibraryResponse { Played = played }, "Played=" + played);
        }

        private Response EventLog(EventLogRequest request)
        {
            var entries = request.EventLogs ?? new List<TorroRen.Common.EventLog>();
            var sources = (request.EventSources ?? new List<EventSource>()).GroupBy(x => x.SourceID).ToDictionary(g => g.Key, g => g.First().Name);
            Logger.InfoFormat("EventLogRequest: {0} entr{1}, {2} source(s)", entries.Count, entries.Count == 1 ? "y" : "ies", sources.Count);
            foreach (var entry in entries)
            {
                string source;
                Logger.InfoFormat("  event: {0} log {1} level {2} code {3} from {4}: {5}{6}", FormatTimeT(entry.LoggedUtc), entry.Log, entry.Level, entry.Code,
                    sources.TryGetValue(entry.SourceID, out source) ? source : entry.SourceID.ToString(), entry.Data,
                    string.IsNullOrEmpty(entry.Exception) ? "" : " | " + entry.Exception.Split('\n')[0]);
            }
            var logged = entries.Select(e => e.LoggedUtc).DefaultIfEmpty(0).Max();
            return Log(request, new EventLogResponse { Logged = logged }, "Logged=" + logged);
        }

        private Response Tasks(Scenario s, TaskRequest request)
        {
            var logs = request.TaskLogs ?? new List<TaskLog>();
            Logger.InfoFormat("TaskRequest: {0} task log(s)", logs.Count);
            foreach (var log in logs)
            {
                var task = s.Tasks.FirstOrDefault(t => t.TaskInstanceID == log.TaskInstanceID);
                Logger.InfoFormat("  task log: {0} ({1}) ran {2} status {3}: {4}{5}", log.TaskInstanceID, task == null ? "?" : task.TaskID, FormatTimeT(log.Ran), log.Status,
                    log.Result, string.IsNullOrEmpty(log.Exception) ? "" : " | " + log.Exception.Split('\n')[0]);
                loggedTasks.Add(log.TaskInstanceID);
            }
            // A task is sent until its log comes back.
            var tasks = s.Tasks.Where(t => !loggedTasks.Contains(t.TaskInstanceID)).ToList();
            var logged = logs.Select(l => l.Ran).DefaultIfEmpty(0).Max();
            return Log(request, new TaskResponse { Tasks = tasks, ConfigUpdateErrors = new Dictionary<string, string>(), Logged = logged },
                string.Format("{0} task(s){1}, Logged={2}", tasks.Count, string.Concat(tasks.Select(t => " [" + t.TaskID + " " + t.Parameters + "]")), logged));
        }

        /// <summary>
        /// An add-in's request travels as DataContract XML in Payload; the answer is the matching ...Response,
        /// with what the scenario holds for it (screenCommands, downloadHours).
        /// </summary>
        private Response Extension(Scenario s, ExtensionRequest request)
        {
            var response = new ExtensionResponse { RequestResponseProviderKey = request.RequestResponseProviderKey, Version = request.Version };
            if (string.IsNullOrEmpty(request.Payload))
            {
                return Log(request, response, "empty payload for " + request.RequestResponseProviderKey);
            }

            var payload = XElement.Parse(request.Payload);
            var requestName = payload.Name.LocalName;
            var responseName = requestName.EndsWith("Request") ? requestName.Substring(0, requestName.Length - "Request".Length) + "Response" : requestName + "Response";
            var ns = payload.Name.Namespace;
            if (requestName == typeof(ScreenCommandRequest).Name && ns == XNamespace.Get(DataContractNamespace(typeof(ScreenCommandRequest))))
            {
                response.Payload = ToXml(new ScreenCommandResponse { WasProcessed = true, Rs232CommandConfigurations = s.ScreenCommands });
                return Log(request, response, string.Format("ScreenCommandResponse with {0} screen configuration(s)", s.ScreenCommands.Count));
            }

            var element = new XElement(ns + responseName, new XAttribute(XNamespace.Xmlns + "i", "http://www.w3.org/2001/XMLSchema-instance"));
            string what = "nothing in the scenario for it";
            if (requestName == "DownloadHoursRequest")
            {
                element.Add(ToXElement(s.DownloadHours, "DownloadTimes", ns.NamespaceName));
                what = string.Format("{0} download time(s)", s.DownloadHours.Count);
            }
            response.Payload = element.ToString(SaveOptions.DisableFormatting);
            return Log(request, response, string.Format("{0} for add-in {1}: {2}", responseName, request.RequestResponseProviderKey, what));
        }

        /// <summary>A FileRequest that came with others (not alone, so not streamed): the whole file in Bytes.</summary>
        private Response File(Scenario s, FileRequest request)
        {
            var path = FindFile(request, null);
            if (path == null)
            {
                throw new FileNotFoundException("No file for " + request.FileID + " " + request.URN);
            }
            var bytes = System.IO.File.ReadAllBytes(path);
            return Log(request, new FileResponse { Bytes = bytes, Length = bytes.Length, LastChunk = true }, path);
        }

        /// <summary>Only loopback addresses are fetched; anything else is refused without contacting it.</summary>
        private Response HttpGet(HttpGetRequest request)
        {
            var response = new HttpGetResponse();
            string body;
            response.StatusCode = FetchLoopback(request.Url, request.Headers, out body);
            return Log(request, response, request.Url + " -> " + (int)response.StatusCode);
        }

        private Response Vast(VastRequest request)
        {
            string body;
            var status = FetchLoopback(request.EndpointUrl, request.Headers, out body);
            var response = new VastResponse { EndpointUrl = request.EndpointUrl, VastAds = new List<string>() };
            if (status == HttpStatusCode.OK && !string.IsNullOrEmpty(body))
            {
                response.VastAds.Add(body);
            }
            return Log(request, response, request.EndpointUrl + " -> " + (int)status);
        }

        private Response DynamicContentRefresh(Scenario s, DynamicContentRefreshRequest request)
        {
            var modified = System.IO.File.GetLastWriteTimeUtc(Path.Combine(s.Folder, Scenario.FileName));
            var values = (request.PrimaryKeyIDs ?? new List<Guid>()).Where(id => s.DynamicContentValues.ContainsKey(id))
                .Select(id => new DynamicContentRefreshValue { PrimaryKeyID = id, Value = Encoding.UTF8.GetBytes(s.DynamicContentValues[id]), LastModifiedOnUtc = modified })
                .ToList();
            return Log(request, new DynamicContentRefreshResponse { DynamicContentRefreshValues = values },
                string.Format("{0} of {1} value(s)", values.Count, request.PrimaryKeyIDs == null ? 0 : request.PrimaryKeyIDs.Count));
        }

        private static HttpStatusCode FetchLoopback(string url, IDictionary<string, string> headers, out string body)
        {
            body = null;
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || !uri.IsLoopback)
            {
                Logger.WarnFormat("Not fetching [{0}]: the stand-in contacts loopback addresses only.", url);
                return HttpStatusCode.Forbidden;
            }
            var web = (HttpWebRequest)WebRequest.Create(uri);
            web.Proxy = null;
            web.Timeout = 30000;
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                if (string.Equals(header.Key, "user-agent", StringComparison.OrdinalIgnoreCase))
                {
                    web.UserAgent = header.Value;
                }
                else
                {
                    web.Headers[header.Key] = header.Value;
                }
            }
            try
            {
                using (var response = (HttpWebResponse)web.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    body = reader.ReadToEnd();
                    return response.StatusCode;
                }
            }
            catch (WebException e)
            {
                var response = e.Response as HttpWebResponse;
                return response != null ? response.StatusCode : HttpStatusCode.ServiceUnavailable;
            }
        }

        private static void SetDesigns(Scenario s, Response response, List<Design> designs)
        {
            var designIDs = new HashSet<Guid>(designs.Select(d => d.DesignID));
            Set(response, "Designs", designs);
            Set(response, "DynamicContent", s.DynamicContent.Where(x => designIDs.Contains(x.DesignID)).ToList());
            Set(response, "DesignConditions", s.DesignConditions.Where(x => designIDs.Contains(x.DesignID)).ToList());
            Set(response, "DesignScheduleItems", s.DesignScheduleItems.Where(x => designIDs.Contains(x.DesignID)).ToList());
        }

        private static object Get(object target, string property)
        {
            var info = target.GetType().GetProperty(property);
            return info == null ? null : info.GetValue(target, null);
        }

        private static void Set(object target, string property, object value)
        {
            var info = target.GetType().GetProperty(property);
            if (info != null)
            {
                info.SetValue(target, value, null);
            }
        }

        /// <summary>
        /// A response of the class that answers the request (XRequest -> XResponse in the same namespace), all lists empty.
        /// </summary>
        private static Response EmptyResponseFor(Request request)
        {
            Type type = null;
            if (request != null)
            {
                var requestType = request.GetType();
                var name = requestType.Name.EndsWith("Request") ? requestType.Name.Substring(0, requestType.Name.Length - "Request".Length) + "Response" : requestType.Name + "Response";
                type = requestType.Assembly.GetType(requestType.Namespace + "." + name, false)
                    ?? typeof(PlayerResponse).Assembly.GetType(typeof(PlayerResponse).Namespace + "." + name, false);
            }
            if (type == null || type.IsAbstract || !typeof(Response).IsAssignableFrom(type))
            {
                // No response class: an ExtensionResponse (a BaseTorroRenResponse) that carries the error.
                return new ExtensionResponse();
            }
            return Scenario.FillNullLists((Response)Activator.CreateInstance(type));
        }

        private static void Stamp(Response response, Request request)
        {
            var torroRen = response as BaseTorroRenResponse;
            var torroRenRequest = request as BaseTorroRenRequest;
            if (torroRen != null)
            {
                torroRen.ServerUtc = Scenario.ToTimeT(DateTime.UtcNow);
                torroRen.PlayerID = torroRenRequest == null ? null : torroRenRequest.PlayerID;
                torroRen.CloudExtenderID = torroRenRequest == null ? null : torroRenRequest.CloudExtenderID;
            }
        }

        private static Response Log(Request request, Response response, string what)
        {
            Logger.InfoFormat("{0} -> {1}: {2}", request.GetType().Name, response.GetType().Name, what);
            return response;
        }

        private static string FormatTimeT(long timeT)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(timeT).ToString("yyyy-MM-dd HH:mm:ss") + "Z";
        }

        private static string DataContractNamespace(Type type)
        {
            var attribute = (DataContractAttribute)type.GetCustomAttributes(typeof(DataContractAttribute), false).FirstOrDefault();
            return attribute != null && attribute.Namespace != null ? attribute.Namespace : "http://schemas.datacontract.org/2004/07/" + type.Namespace;
        }

        private static string ToXml(object value)
        {
            using (var writer = new StringWriter())
            {
                using (var xml = XmlWriter.Create(writer, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    new DataContractSerializer(value.GetType()).WriteObject(xml, value);
                }
                return writer.ToString();
            }
        }

        private static XElement ToXElement<T>(List<T> list, string name, string ns)
        {
            var document = new XDocument();
            using (var xml = document.CreateWriter())
            {
                new DataContractSerializer(typeof(List<T>), name, ns).WriteObject(xml, list);
            }
            return document.Root;
        }
    }
}
