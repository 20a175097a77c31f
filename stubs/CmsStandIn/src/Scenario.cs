// Stand-in for the CMS (check-in server and media storage); the CMS is a server that commands other machines and is
// not rebuilt. This file reads the scenario: scenario.json in the scenario folder, beside the media files it names.
//
// Each entry of scenario.json carries the fields of the message class it becomes (TorroRen.Common, names as in the
// DataContract, any case), plus a few short aliases (id, face, zone, bundle, design, start, end, duration). Anywhere:
//   - an ID may be a GUID or any name; a name becomes a stable name-based GUID (the same name, the same GUID);
//   - a time_t field (Start, End, StartUTC, OverrideLoopEndUTC, Run, ...) may be "now", "now+10m", "now-1h",
//     "+90s", "+2d" (relative to the moment of the request) or an ISO date ("2030-01-01T00:00:00Z");
//   - a seconds-of-day field (StartTimeS, DurationS) may be "06:30" or "06:30:15".
// The file is read again for every check-in, so edits apply to the next one.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Elnero.Playback.Shared.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TorroRen.Common;

namespace CmsStandIn
{
    public class Scenario
    {
        public const string FileName = "scenario.json";

        /// <summary>The namespace of the name-based GUIDs made from the names used in scenario files.</summary>
        public static readonly Guid NameNamespace = new Guid("5b0c7e1e-93a4-4c55-9d0e-2f1c3a9b6d41");

        public static readonly Guid Advertising = new Guid("E1E4C872-9CC0-4ADE-BE9C-B9B92E72DD4E");
        public static readonly Guid Editorial = new Guid("229CD76C-ACDE-418E-A807-87FCADDC0918");
        public static readonly Guid Filler = new Guid("794C4FB2-ED2B-441C-8EA5-6785A7B830A3");
        public static readonly Guid EditorialFiller = new Guid("6C49E34E-9087-4ACD-9EAA-A9FA01E36550");

        private static readonly Dictionary<string, Tuple<DateTime, long, string>> checksums = new Dictionary<string, Tuple<DateTime, long, string>>();

        private readonly JsonSerializer serializer;
        private readonly JObject root;

        public string Folder { get; private set; }
        public DateTime NowUtc { get; private set; }

        public bool SkipProcessingOfCheckIn { get; private set; }
        public List<PlayerVariable> PlayerVariables { get; private set; }
        public List<Face> Faces { get; private set; }
        public List<Design> Designs { get; private set; }
        /// <summary>Design ID to the full path of its file.</summary>
        public Dictionary<Guid, string> DesignFiles { get; private set; }
        public List<ZoneLoop> ZoneLoops { get; private set; }
        public List<ZoneLoopSpot> ZoneLoopSpots { get; private set; }
        public List<EmergencyMessage> EmergencyMessages { get; private set; }
        public List<TakeOverScheduledMessage> TakeOvers { get; private set; }
        public List<TakeOverEventMessage> TakeOverEvents { get; private set; }
        public List<OperatingTime> OperatingTimes { get; private set; }
        public List<DynamicContent> DynamicContent { get; private set; }
        public List<DesignCondition> DesignConditions { get; private set; }
        public List<DesignScheduleItem> DesignScheduleItems { get; private set; }
        public List<DesignEvent> DesignEvents { get; private set; }
        public List<DesignContentCategory> DesignContentCategories { get; private set; }
        public List<ChannelSubLoop> ChannelSubLoops { get; private set; }
        /// <summary>Dynamic content ID to the value a DynamicContentRefreshRequest gets.</summary>
        public Dictionary<Guid, string> DynamicContentValues { get; private set; }
        public List<Task> Tasks { get; private set; }
        public List<AdServerConfiguration> AdServers { get; private set; }
        public List<ForwardAndStoreFile> ForwardAndStoreFiles { get; private set; }
        public LocationInfo Location { get; private set; }
        public List<DownloadTime> DownloadHours { get; private set; }
        public List<ScreenRS232CommandConfiguration> ScreenCommands { get; private set; }
        public Version UpdateVersion { get; private set; }
        /// <summary>Full path of the update zip, or null.</summary>
        public string UpdateFile { get; private set; }

        private Scenario(string folder, DateTime nowUtc)
        {
            Folder = folder;
            NowUtc = nowUtc;
            serializer = JsonSerializer.Create(new JsonSerializerSettings
            {
                Converters = { new NameGuidConverter(), new TimeConverter(nowUtc) },
                MissingMemberHandling = MissingMemberHandling.Ignore
            });
            root = JObject.Parse(File.ReadAllText(Path.Combine(folder, FileName)));
        }

        /// <summary>Reads scenario.json of the folder as of nowUtc (relative times are taken from it).</summary>
        public static Scenario Load(string folder, DateTime nowUtc)
        {
            var scenario = new Scenario(folder, nowUtc);
            scenario.Build();
            return scenario;
        }

        public static Guid NameGuid(string name)
        {
            Guid guid;
            return Guid.TryParse(name, out guid) ? guid : GuidUtility.Create(NameNamespace, name);
        }

        public static long ToTimeT(DateTime utc)
        {
            return (long)(utc.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>"now", "now+10m", "+1h", "-30s", "+2d" or an ISO date, as a UTC DateTime.</summary>
        public static DateTime ParseTime(string text, DateTime nowUtc)
        {
            var s = text.Trim();
            if (s.StartsWith("now", StringComparison.OrdinalIgnoreCase))
            {
                s = s.Substring(3).Trim();
                if (s.Length == 0)
                {
                    return nowUtc;
                }
            }
            if (s.StartsWith("+") || s.StartsWith("-"))
            {
                var sign = s[0] == '-' ? -1 : 1;
                var body = s.Substring(1).Trim();
                var unit = char.ToLowerInvariant(body[body.Length - 1]);
                var number = double.Parse(char.IsLetter(unit) ? body.Substring(0, body.Length - 1) : body, CultureInfo.InvariantCulture);
                switch (unit)
                {
                    case 'd': return nowUtc.AddDays(sign * number);
                    case 'h': return nowUtc.AddHours(sign * number);
                    case 'm': return nowUtc.AddMinutes(sign * number);
                    default: return nowUtc.AddSeconds(sign * number);
                }
            }
            return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        /// <summary>The MD5 of the file as the player writes it: lower-case hex.</summary>
        public static string Md5(string path)
        {
            var info = new FileInfo(path);
            lock (checksums)
            {
                Tuple<DateTime, long, string> known;
                if (checksums.TryGetValue(path, out known) && known.Item1 == info.LastWriteTimeUtc && known.Item2 == info.Length)
                {
                    return known.Item3;
                }
                using (var md5 = MD5.Create())
                using (var stream = File.OpenRead(path))
                {
                    var hash = string.Concat(md5.ComputeHash(stream).Select(b => b.ToString("x2")));
                    checksums[path] = Tuple.Create(info.LastWriteTimeUtc, info.Length, hash);
                    return hash;
                }
            }
        }

        /// <summary>Bundles referenced by the emergency messages and take-overs only: their designs travel with those responses.</summary>
        public HashSet<Guid> InterruptOnlyBundles()
        {
            var interrupts = new HashSet<Guid>(EmergencyMessages.Select(x => x.BundleID)
                .Concat(TakeOvers.Select(x => x.BundleID)).Concat(TakeOverEvents.Select(x => x.BundleID)));
            interrupts.ExceptWith(ZoneLoopSpots.Select(x => x.BundleID));
            return interrupts;
        }

        public List<Design> DesignsOfBundles(IEnumerable<Guid> bundleIDs)
        {
            var bundles = new HashSet<Guid>(bundleIDs);
            return Designs.Where(d => bundles.Contains(d.BundleID)).ToList();
        }

        /// <summary>The length in whole seconds of a bundle: the sum of its designs' durations.</summary>
        public int BundleLengthS(Guid bundleID)
        {
            return (int)Math.Ceiling(Designs.Where(d => d.BundleID == bundleID).Sum(d => (long)d.DurationMs) / 1000.0);
        }

        public string Describe(Guid? designID)
        {
            string file;
            return designID.HasValue && DesignFiles.TryGetValue(designID.Value, out file) ? Path.GetFileName(file) : "?";
        }

        private void Build()
        {
            SkipProcessingOfCheckIn = (bool?)root.GetValue("skipProcessingOfCheckIn", StringComparison.OrdinalIgnoreCase) ?? false;
            var variables = root.GetValue("playerVariables", StringComparison.OrdinalIgnoreCase) as JObject;
            PlayerVariables = variables == null ? new List<PlayerVariable>() : variables.Properties().Select(p => new PlayerVariable
            {
                PlayerVariableID = NameGuid("variable/" + p.Name),
                Name = p.Name,
                Value = (string)p.Value
            }).ToList();

            Faces = Entries("faces").Select(BuildFace).ToList();
            BuildDesigns();
            BuildZoneLoops();

            EmergencyMessages = Entries("emergencyMessages").Select((o, i) =>
            {
                var em = Populate<EmergencyMessage>(o, "em/" + i, "id", "zone", "bundle", "start", "end");
                em.EmergencyMessageID = Id(o, "id", "emergencymessageid", "em/" + i);
                em.ZoneID = Id(o, "zone", "zoneid", null);
                em.BundleID = Id(o, "bundle", "bundleid", null);
                if (!em.OverrideLoop && !em.AppendLoop)
                {
                    em.OverrideLoop = true;
                }
                var start = Time(o, "start", NowUtc);
                var end = Time(o, "end", NowUtc.AddHours(1));
                if (em.OverrideLoop && o.GetValue("overrideLoopStartUTC", StringComparison.OrdinalIgnoreCase) == null)
                {
                    em.OverrideLoopStartUTC = start;
                }
                if (em.OverrideLoop && o.GetValue("overrideLoopEndUTC", StringComparison.OrdinalIgnoreCase) == null)
                {
                    em.OverrideLoopEndUTC = end;
                }
                if (em.AppendLoop && o.GetValue("appendLoopStartUTC", StringComparison.OrdinalIgnoreCase) == null)
                {
                    em.AppendLoopStartUTC = start;
                }
                if (em.AppendLoop && o.GetValue("appendLoopEndUTC", StringComparison.OrdinalIgnoreCase) == null)
                {
                    em.AppendLoopEndUTC = end;
                }
                if (em.SpotLength == 0)
                {
                    em.SpotLength = BundleLengthS(em.BundleID);
                }
                if (o.GetValue("saturation", StringComparison.OrdinalIgnoreCase) == null)
                {
                    em.Saturation = 1;
                }
                return em;
            }).ToList();

            TakeOvers = Entries("takeOvers").Select((o, i) =>
            {
                var to = Populate<TakeOverScheduledMessage>(o, "takeover/" + i, "id", "zone", "bundle", "start", "end");
                to.TakeOverID = Id(o, "id", "takeoverid", "takeover/" + i);
                to.ZoneID = Id(o, "zone", "zoneid", null);
                to.BundleID = Id(o, "bundle", "bundleid", null);
                to.StartUTC = o.GetValue("startUTC", StringComparison.OrdinalIgnoreCase) == null ? Time(o, "start", NowUtc) : to.StartUTC;
                to.EndUTC = o.GetValue("endUTC", StringComparison.OrdinalIgnoreCase) == null ? Time(o, "end", NowUtc.AddHours(1)) : to.EndUTC;
                if (to.SpotLength == 0)
                {
                    to.SpotLength = BundleLengthS(to.BundleID);
                }
                return to;
            }).ToList();

            TakeOverEvents = Entries("takeOverEvents").Select((o, i) =>
            {
                var to = Populate<TakeOverEventMessage>(o, "takeoverevent/" + i, "id", "zone", "bundle", "start", "end");
                to.TakeOverID = Id(o, "id", "takeoverid", "takeoverevent/" + i);
                to.ZoneID = Id(o, "zone", "zoneid", null);
                to.BundleID = Id(o, "bundle", "bundleid", null);
                to.StartUTC = o.GetValue("startUTC", StringComparison.OrdinalIgnoreCase) == null ? Time(o, "start", NowUtc) : to.StartUTC;
                to.EndUTC = o.GetValue("endUTC", StringComparison.OrdinalIgnoreCase) == null ? Time(o, "end", NowUtc.AddDays(1)) : to.EndUTC;
                if (to.SpotLength == 0)
                {
                    to.SpotLength = BundleLengthS(to.BundleID);
                }
                return to;
            }).ToList();

            OperatingTimes = Entries("operatingHours").Select((o, i) =>
            {
                var ot = Populate<OperatingTime>(o, "operating/" + i, "id", "face", "start", "duration");
                ot.OperatingTimeID = Id(o, "id", "operatingtimeid", "operating/" + i);
                ot.FaceID = Id(o, "face", "faceid", Faces.Select(f => f.FaceID).FirstOrDefault().ToString());
                if (o.GetValue("start", StringComparison.OrdinalIgnoreCase) != null)
                {
                    ot.StartTimeS = TimeConverter.SecondsOfDay(o.GetValue("start", StringComparison.OrdinalIgnoreCase));
                }
                if (o.GetValue("duration", StringComparison.OrdinalIgnoreCase) != null)
                {
                    ot.DurationS = TimeConverter.SecondsOfDay(o.GetValue("duration", StringComparison.OrdinalIgnoreCase));
                }
                return ot;
            }).ToList();

            DynamicContent = Entries("dynamicContent").Select((o, i) =>
            {
                var dc = Populate<DynamicContent>(o, "dynamic/" + i, "id", "design");
                dc.DynamicContentID = Id(o, "id", "dynamiccontentid", "dynamic/" + i);
                dc.DesignID = Id(o, "design", "designid", null);
                return dc;
            }).ToList();
            DesignConditions = Entries("designConditions").Select((o, i) =>
            {
                var dc = Populate<DesignCondition>(o, "condition/" + i, "id", "design");
                dc.DesignConditionID = Id(o, "id", "designconditionid", "condition/" + i);
                dc.DesignID = Id(o, "design", "designid", null);
                return dc;
            }).ToList();
            DesignScheduleItems = Entries("designScheduleItems").Select((o, i) =>
            {
                var item = Populate<DesignScheduleItem>(o, "schedule/" + i, "id", "design", "start");
                item.DesignScheduleItemID = Id(o, "id", "designscheduleitemid", "schedule/" + i);
                item.DesignID = Id(o, "design", "designid", null);
                if (o.GetValue("start", StringComparison.OrdinalIgnoreCase) != null)
                {
                    item.StartTimeInSeconds = TimeConverter.SecondsOfDay(o.GetValue("start", StringComparison.OrdinalIgnoreCase));
                }
                return item;
            }).ToList();
            DesignEvents = Entries("designEvents").Select((o, i) =>
            {
                var ev = Populate<DesignEvent>(o, "event/" + i, "id", "design");
                ev.DesignEventID = Id(o, "id", "designeventid", "event/" + i);
                ev.DesignID = Id(o, "design", "designid", null);
                return ev;
            }).ToList();
            DesignContentCategories = Entries("designContentCategories").Select((o, i) =>
            {
                var category = Populate<DesignContentCategory>(o, "category/" + i, "id", "design");
                category.DesignContentCategoryID = Id(o, "id", "designcontentcategoryid", "category/" + i);
                category.DesignID = Id(o, "design", "designid", null);
                return category;
            }).ToList();
            ChannelSubLoops = Entries("channelSubLoops").Select((o, i) => Populate<ChannelSubLoop>(o, "channel/" + i)).ToList();

            var values = root.GetValue("dynamicContentValues", StringComparison.OrdinalIgnoreCase) as JObject;
            DynamicContentValues = values == null ? new Dictionary<Guid, string>()
                : values.Properties().ToDictionary(p => NameGuid(p.Name), p => (string)p.Value);

            Tasks = Entries("tasks").Select((o, i) =>
            {
                var task = Populate<Task>(o, "task/" + i, "id");
                task.TaskInstanceID = Id(o, "id", "taskinstanceid", "task/" + i);
                if (o.GetValue("run", StringComparison.OrdinalIgnoreCase) == null)
                {
                    task.Run = ToTimeT(NowUtc);
                }
                return task;
            }).ToList();

            AdServers = Entries("adServers").Select((o, i) => Populate<AdServerConfiguration>(o, "adserver/" + i)).ToList();
            ForwardAndStoreFiles = Entries("forwardAndStoreFiles").Select((o, i) =>
            {
                var file = Populate<ForwardAndStoreFile>(o, "forward/" + i, "id");
                file.FileID = Id(o, "id", "fileid", "forward/" + i);
                return file;
            }).ToList();
            Location = root.GetValue("location", StringComparison.OrdinalIgnoreCase) is JObject ? Populate<LocationInfo>((JObject)root.GetValue("location", StringComparison.OrdinalIgnoreCase), "location") : null;
            DownloadHours = Entries("downloadHours").Select((o, i) =>
            {
                var time = Populate<DownloadTime>(o, "download/" + i, "id", "start", "duration");
                time.DownloadTimeID = Id(o, "id", "downloadtimeid", "download/" + i);
                if (o.GetValue("start", StringComparison.OrdinalIgnoreCase) != null)
                {
                    time.StartTimeS = TimeConverter.SecondsOfDay(o.GetValue("start", StringComparison.OrdinalIgnoreCase));
                }
                if (o.GetValue("duration", StringComparison.OrdinalIgnoreCase) != null)
                {
                    time.DurationS = TimeConverter.SecondsOfDay(o.GetValue("duration", StringComparison.OrdinalIgnoreCase));
                }
                return time;
            }).ToList();
            ScreenCommands = Entries("screenCommands").Select((o, i) => Populate<ScreenRS232CommandConfiguration>(o, "screen/" + i)).ToList();

            var update = root.GetValue("update", StringComparison.OrdinalIgnoreCase) as JObject;
            if (update != null && update.GetValue("version", StringComparison.OrdinalIgnoreCase) != null)
            {
                UpdateVersion = new Version((string)update.GetValue("version", StringComparison.OrdinalIgnoreCase));
                UpdateFile = update.GetValue("file", StringComparison.OrdinalIgnoreCase) == null ? null : FilePath((string)update.GetValue("file", StringComparison.OrdinalIgnoreCase));
            }
        }

        private Face BuildFace(JObject o, int index)
        {
            var face = Populate<Face>(o, "face/" + index, "id", "zones");
            face.FaceID = Id(o, "id", "faceid", "face/" + index);
            face.Zones = Entries(o, "zones").Select((z, j) =>
            {
                var zone = Populate<Zone>(z, "zone/" + index + "/" + j, "id");
                zone.ZoneID = Id(z, "id", "zoneid", "zone/" + index + "/" + j);
                if (zone.Attributes == null)
                {
                    zone.Attributes = new Dictionary<string, string>();
                }
                return zone;
            }).ToList();
            return face;
        }

        private void BuildDesigns()
        {
            Designs = new List<Design>();
            DesignFiles = new Dictionary<Guid, string>();
            foreach (var bundle in Entries("bundles").Select((o, i) => new { o, i }))
            {
                var bundleID = Id(bundle.o, "id", "bundleid", "bundle/" + bundle.i);
                foreach (var entry in Entries(bundle.o, "designs").Select((o, j) => new { o, j }))
                {
                    var o = entry.o;
                    var name = "design/" + bundle.i + "/" + entry.j;
                    var design = Populate<Design>(o, name, "id", "file", "contentType");
                    var file = (string)o.GetValue("file", StringComparison.OrdinalIgnoreCase);
                    if (file == null)
                    {
                        throw new InvalidDataException(string.Format("Design {0} of bundle {1} names no file.", entry.j, bundle.i));
                    }
                    var path = FilePath(file);
                    design.DesignID = Id(o, "id", "designid", name);
                    design.BundleID = bundleID;
                    if (o.GetValue("bundleOrder", StringComparison.OrdinalIgnoreCase) == null)
                    {
                        design.BundleOrder = entry.j;
                    }
                    design.URN = design.URN ?? Path.GetFileName(file);
                    design.Checksum = Md5(path);
                    if (design.DurationMs == 0)
                    {
                        design.DurationMs = 10000;
                    }
                    if (o.GetValue("volume", StringComparison.OrdinalIgnoreCase) == null)
                    {
                        design.Volume = 100;
                    }
                    if (o.GetValue("stretch", StringComparison.OrdinalIgnoreCase) == null)
                    {
                        design.Stretch = 2; // Uniform
                    }
                    if (o.GetValue("saturation", StringComparison.OrdinalIgnoreCase) == null)
                    {
                        design.Saturation = 1;
                    }
                    if (o.GetValue("contentTypeID", StringComparison.OrdinalIgnoreCase) == null)
                    {
                        design.ContentTypeID = ContentType((string)o.GetValue("contentType", StringComparison.OrdinalIgnoreCase));
                    }
                    if (design.Attributes == null)
                    {
                        design.Attributes = new Dictionary<string, string>();
                    }
                    Designs.Add(design);
                    DesignFiles[design.DesignID] = path;
                }
            }
        }

        private void BuildZoneLoops()
        {
            ZoneLoops = new List<ZoneLoop>();
            ZoneLoopSpots = new List<ZoneLoopSpot>();
            // A loop without start and end runs from midnight (UTC) today for two days, so Start <= now < End.
            var defaultStart = NowUtc.Date;
            foreach (var entry in Entries("zoneLoops").Select((o, i) => new { o, i }))
            {
                var o = entry.o;
                var loop = Populate<ZoneLoop>(o, "loop/" + entry.i, "id", "zone", "spots", "start", "end");
                loop.ZoneLoopID = Id(o, "id", "zoneloopid", "loop/" + entry.i);
                loop.ZoneID = Id(o, "zone", "zoneid", Faces.SelectMany(f => f.Zones).Select(z => z.ZoneID).FirstOrDefault().ToString());
                loop.Start = Time(o, "start", defaultStart);
                loop.End = Time(o, "end", defaultStart.AddDays(2));
                if (o.GetValue("minSpotLength", StringComparison.OrdinalIgnoreCase) == null)
                {
                    loop.MinSpotLength = 10;
                }
                if (o.GetValue("maxSpotLength", StringComparison.OrdinalIgnoreCase) == null)
                {
                    loop.MaxSpotLength = 300;
                }

                var spots = Entries(o, "spots").Select((s, j) =>
                {
                    var spot = Populate<ZoneLoopSpot>(s, "spot/" + entry.i + "/" + j, "id", "bundle", "booking", "start", "end");
                    spot.ZoneLoopSpotID = Id(s, "id", "zoneloopspotid", "spot/" + entry.i + "/" + j);
                    spot.ZoneLoopID = loop.ZoneLoopID;
                    spot.BundleID = Id(s, "bundle", "bundleid", null);
                    if (s.GetValue("booking", StringComparison.OrdinalIgnoreCase) != null)
                    {
                        spot.BookingID = NameGuid((string)s.GetValue("booking", StringComparison.OrdinalIgnoreCase));
                    }
                    spot.Start = s.GetValue("start", StringComparison.OrdinalIgnoreCase) == null ? loop.Start : Time(s, "start", NowUtc);
                    spot.End = s.GetValue("end", StringComparison.OrdinalIgnoreCase) == null ? loop.End : Time(s, "end", NowUtc);
                    if (s.GetValue("order", StringComparison.OrdinalIgnoreCase) == null)
                    {
                        spot.Order = j;
                    }
                    if (spot.LengthS == 0)
                    {
                        spot.LengthS = BundleLengthS(spot.BundleID);
                    }
                    if (s.GetValue("saturation", StringComparison.OrdinalIgnoreCase) == null)
                    {
                        spot.Saturation = 1;
                    }
                    return spot;
                }).ToList();

                if (loop.LengthS == 0)
                {
                    loop.LengthS = spots.Sum(s => s.LengthS);
                }
                if (o.GetValue("saturation", StringComparison.OrdinalIgnoreCase) == null)
                {
                    loop.Saturation = loop.LengthS == 0 ? 0 : Math.Min(1f, spots.Sum(s => s.LengthS * s.Saturation) / loop.LengthS);
                }
                ZoneLoops.Add(loop);
                ZoneLoopSpots.AddRange(spots);
            }
        }

        private static Guid ContentType(string name)
        {
            switch ((name ?? "advertising").Replace(" ", "").ToLowerInvariant())
            {
                case "advertising": return Advertising;
                case "editorial": return Editorial;
                case "filler": return Filler;
                case "editorialfiller": return EditorialFiller;
                default: return NameGuid(name);
            }
        }

        private string FilePath(string file)
        {
            var path = Path.GetFullPath(Path.Combine(Folder, file));
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The scenario names a file that is not in its folder: " + path, path);
            }
            return path;
        }

        private IEnumerable<JObject> Entries(string name)
        {
            return Entries(root, name);
        }

        private static IEnumerable<JObject> Entries(JObject parent, string name)
        {
            var array = parent.GetValue(name, StringComparison.OrdinalIgnoreCase) as JArray;
            return array == null ? Enumerable.Empty<JObject>() : array.OfType<JObject>();
        }

        /// <summary>The message object with the entry's fields, leaving out the aliases this file reads itself.</summary>
        private T Populate<T>(JObject o, string where, params string[] aliases) where T : new()
        {
            var copy = (JObject)o.DeepClone();
            foreach (var property in copy.Properties().Where(p => aliases.Contains(p.Name, StringComparer.OrdinalIgnoreCase)).ToList())
            {
                property.Remove();
            }
            var target = new T();
            try
            {
                using (var reader = copy.CreateReader())
                {
                    serializer.Populate(reader, target);
                }
            }
            catch (JsonException e)
            {
                throw new InvalidDataException(string.Format("{0} in scenario.json ({1}): {2}", typeof(T).Name, where, e.Message), e);
            }
            return FillNullLists(target);
        }

        /// <summary>Sets every null list of the object to an empty one: the player reads them without checking.</summary>
        public static T FillNullLists<T>(T target)
        {
            foreach (var property in target.GetType().GetProperties())
            {
                var type = property.PropertyType;
                if (!property.CanWrite || !type.IsGenericType || property.GetIndexParameters().Length > 0 || property.GetValue(target, null) != null)
                {
                    continue;
                }
                var definition = type.GetGenericTypeDefinition();
                if (definition == typeof(List<>) || definition == typeof(IList<>) || definition == typeof(IEnumerable<>))
                {
                    property.SetValue(target, Activator.CreateInstance(typeof(List<>).MakeGenericType(type.GetGenericArguments())), null);
                }
            }
            return target;
        }

        /// <summary>The ID under the alias or the field's own name; else a GUID made from fallbackName; else empty.</summary>
        private static Guid Id(JObject o, string alias, string field, string fallbackName)
        {
            var token = o.GetValue(alias, StringComparison.OrdinalIgnoreCase) ?? o.GetValue(field, StringComparison.OrdinalIgnoreCase);
            if (token != null && token.Type != JTokenType.Null)
            {
                return NameGuid((string)token);
            }
            return fallbackName == null ? Guid.Empty : NameGuid(fallbackName);
        }

        private long Time(JObject o, string alias, DateTime fallback)
        {
            var token = o.GetValue(alias, StringComparison.OrdinalIgnoreCase);
            if (token == null || token.Type == JTokenType.Null)
            {
                return ToTimeT(fallback);
            }
            return token.Type == JTokenType.Integer ? (long)token : ToTimeT(ParseTime((string)token, NowUtc));
        }

        /// <summary>GUID fields may hold any name.</summary>
        private class NameGuidConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(Guid) || objectType == typeof(Guid?);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                {
                    return objectType == typeof(Guid) ? (object)Guid.Empty : null;
                }
                return NameGuid(Convert.ToString(reader.Value, CultureInfo.InvariantCulture));
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteValue(value == null ? null : value.ToString());
            }
        }

        /// <summary>time_t fields may hold "now+10m" or a date; seconds-of-day fields may hold "06:30".</summary>
        private class TimeConverter : JsonConverter
        {
            private readonly DateTime nowUtc;

            public TimeConverter(DateTime nowUtc)
            {
                this.nowUtc = nowUtc;
            }

            public override bool CanRead { get { return true; } }

            public override bool CanWrite { get { return false; } }

            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(long) || objectType == typeof(int) || objectType == typeof(int?);
            }

            public static int SecondsOfDay(JToken token)
            {
                if (token.Type == JTokenType.Integer)
                {
                    return (int)token;
                }
                return ParseSeconds((string)token);
            }

            /// <summary>"H:mm" or "H:mm:ss" (hours may pass 23: "24:00" is a whole day) as seconds.</summary>
            public static int ParseSeconds(string text)
            {
                var parts = text.Trim().Split(':').Select(p => int.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                return parts[0] * 3600 + (parts.Length > 1 ? parts[1] * 60 : 0) + (parts.Length > 2 ? parts[2] : 0);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                {
                    return objectType == typeof(int?) ? null : Activator.CreateInstance(objectType);
                }
                if (reader.TokenType != JsonToken.String)
                {
                    var number = Convert.ToInt64(reader.Value, CultureInfo.InvariantCulture);
                    return objectType == typeof(long) ? (object)number : (int)number;
                }
                var text = (string)reader.Value;
                long plain;
                if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out plain))
                {
                    return objectType == typeof(long) ? (object)plain : (int)plain;
                }
                if (objectType == typeof(long))
                {
                    return ToTimeT(ParseTime(text, nowUtc));
                }
                return ParseSeconds(text);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }
    }
}
