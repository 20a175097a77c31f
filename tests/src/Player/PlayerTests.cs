using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests.Player
{
    /// <summary>
    /// The player program (mono bin/TorroRen.Client.exe, on the suite's X display) against the CMS stand-in
    /// (bin/CmsStandIn.exe) on a scenario of one face, one zone and a loop of an image and a video design.
    /// In the watchdog tests' collection: they kill every process named TorroRen.Client.exe.
    /// </summary>
    [Collection("player-process")]
    public class PlayerTests : IClassFixture<PlayerTests.Run>
    {
        private readonly Run _run;

        /// <summary>
        /// xUnit builds one Run for the class and hands the same instance to each test, so all
        /// tests share one player and read its log from its start.
        /// </summary>
        public PlayerTests(Run run) => _run = run;

        [Fact]
        public void ShowsTheStandInsFaceAndZoneAndPlaysTheImageThenTheVideo()
        {
            _run.Until(() => _run.Log.Contains($"Creating face [{Run.Face}]") && _run.Log.Contains($"ZoneID: {Run.Zone}"), "the stand-in's face and zone");
            _run.Until(() =>
            {
                var log = _run.Log;
                // The video line is searched only after the first image line, so the order image
                // then video is checked; the played line must come after the video line, and a
                // 'VO: [' line must be in the log too.
                var image = log.IndexOf("Playing design image.png ");
                var video = image < 0 ? -1 : log.IndexOf("Playing design video.mp4 ", image);
                return video > 0 && log.IndexOf($"after {Run.Video} has played", video) > 0 && log.Contains("VO: [");
            }, "the image, then the video played through mpv");
        }

        [Fact]
        public void PlayoutInfoReportsTheDesignPlayingInTheZone()
        {
            var replies = new Dictionary<string, string>();
            _run.Until(() =>
            {
                // Playing is read before and after the command; a reply is kept only when both
                // reads agree and the reply's urn names that file, so a design change during the
                // request cannot file a reply under the wrong design.
                var playing = _run.Playing;
                var reply = _run.Send("playoutinfo");
                if (playing != null && playing == _run.Playing && Regex.IsMatch(reply, $"\"urn\":\\s*\"{Regex.Escape(playing)}\""))
                {
                    replies[playing] = reply;
                }
                // Two keys means one reply for image.png and one for video.mp4, which the asserts
                // below index directly.
                return replies.Count == 2;
            }, "playoutinfo naming the image and the video each while it plays");
            Assert.Matches($"\"id\":\\s*\"{Run.Face}\"", replies["image.png"]);
            Assert.Matches($"\"id\":\\s*\"{Run.Zone}\"", replies["image.png"]);
            // The durations are those written into scenario.json, 3000 ms for the image and 2000
            // ms for the video; the \b keeps a longer number such as 30000 from matching.
            Assert.Matches("\"durationInMs\":\\s*3000\\b", replies["image.png"]);
            Assert.Matches("\"durationInMs\":\\s*2000\\b", replies["video.mp4"]);
        }

        [Fact]
        public void AlternateLayoutWithATransitionMovesEveryZoneAndTheNormalOneMovesThemBack()
        {
            _run.Until(() => _run.Log.Contains("Playing design "), "a design playing");
            string Moved(Guid zone, string bounds) => $"to {bounds} for zone {zone}";
            // Sent as soon as any design plays; the wait below expects each zone at its alternate
            // 160×120 bounds at its own x.
            _run.Send("layout;1;1;500");
            _run.Until(() => _run.Log.Contains(Moved(Run.Zone, "{X=0,Y=0,Width=160,Height=120}")) &&
                _run.Log.Contains(Moved(Run.SecondZone, "{X=320,Y=0,Width=160,Height=120}")), "both zones at their alternate bounds");
            _run.Send("layout;0");
            _run.Until(() => _run.Log.Contains(Moved(Run.Zone, "{X=0,Y=0,Width=320,Height=240}")) &&
                _run.Log.Contains(Moved(Run.SecondZone, "{X=320,Y=0,Width=320,Height=240}")), "both zones back at their bounds");
        }

        /// <summary>
        /// The stand-in and the player, started once for the class over a temp folder: the player runs from a copy
        /// of bin/ (its root folder is the one TorroRen.dll is in) whose etc/CustomConfiguration.json points it at
        /// the stand-in and at a free management port. Two zones side by side, each with alternate bounds of half its size.
        /// </summary>
        public sealed class Run : IDisposable
        {
            /// <summary>
            /// Fixed GUIDs, written into scenario.json, so the tests can look for them in log lines
            /// and playoutinfo replies.
            /// </summary>
            public static readonly Guid Face = new Guid("5e1d7c2a-0000-4000-8000-000000000001"), Zone = new Guid("5e1d7c2a-0000-4000-8000-000000000002"),
                Image = new Guid("5e1d7c2a-0000-4000-8000-000000000003"), Video = new Guid("5e1d7c2a-0000-4000-8000-000000000004"),
                SecondZone = new Guid("5e1d7c2a-0000-4000-8000-000000000005");

            private readonly string _root = Path.Combine(Path.GetTempPath(), "torroren-player-" + Guid.NewGuid().ToString("N"));
            /// <summary>
            /// Written into CustomConfiguration.json as the player's management port; Send connects
            /// to it.
            /// </summary>
            private readonly int _managementPort = Harness.FreePort();
            private readonly StringBuilder _playerOutput = new StringBuilder();
            private CmsStandIn _cms;
            private Process _player;

            public Run()
            {
                // If any start step throws, Dispose still kills what was started and deletes the
                // folder, because a fixture whose constructor failed never gets disposed.
                try
                {
                    Start();
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }

            private void Start()
            {
                var scenario = Directory.CreateDirectory(Path.Combine(_root, "scenario")).FullName;
                foreach (var file in new[] { "image.png", "video.mp4" })
                    File.Copy(Path.Combine(Harness.Find("stubs/CmsStandIn/scenario"), file), Path.Combine(scenario, file));
                // Each zone is 320×240 at (x, 0), with alternate bounds at the same place but
                // 160×120; the second zone is at x 320, right of the first. Doubled braces give
                // literal JSON braces.
                string ZoneAt(Guid id, int x) => $"{{ \"id\": \"{id}\", \"x\": {x}, \"y\": 0, \"width\": 320, \"height\": 240, " +
                    $"\"alternateX\": {x}, \"alternateY\": 0, \"alternateWidth\": 160, \"alternateHeight\": 120 }}";
                // Both zones get the same loop: the image bundle, then the video bundle.
                string LoopOf(Guid zone) => $"{{ \"id\": \"loop-{zone}\", \"zone\": \"{zone}\", \"spots\": [ {{ \"bundle\": \"image\" }}, {{ \"bundle\": \"video\" }} ] }}";
                File.WriteAllText(Path.Combine(scenario, "scenario.json"),
                    $"{{ \"faces\": [ {{ \"id\": \"{Face}\", \"zones\": [ {ZoneAt(Zone, 0)}, {ZoneAt(SecondZone, 320)} ] }} ], \"bundles\": [ " +
                    $"{{ \"id\": \"image\", \"designs\": [ {{ \"id\": \"{Image}\", \"file\": \"image.png\", \"durationMs\": 3000, \"width\": 320, \"height\": 180 }} ] }}, " +
                    $"{{ \"id\": \"video\", \"designs\": [ {{ \"id\": \"{Video}\", \"file\": \"video.mp4\", \"durationMs\": 2000, \"width\": 320, \"height\": 180, \"playToEnd\": true }} ] }} ], " +
                    $"\"zoneLoops\": [ {LoopOf(Zone)}, {LoopOf(SecondZone)} ], " +
                    "\"operatingHours\": [ { \"start\": \"00:00\", \"duration\": \"24:00:00\", \"daysOfWeek\": 127 } ] }");
                _cms = new CmsStandIn(scenario);

                var bin = Directory.CreateDirectory(Path.Combine(_root, "bin")).FullName;
                // Only the top-level files of the build folder are copied, so the player runs
                // from, and writes its log inside, the temp folder.
                foreach (var file in Directory.GetFiles(Path.GetDirectoryName(Harness.Find("bin/TorroRen.Client.exe"))))
                    File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
                Directory.CreateDirectory(Path.Combine(bin, "etc"));
                File.WriteAllText(Path.Combine(bin, "etc", "CustomConfiguration.json"),
                    $"{{ \"TorroRen.Network\": {{ \"NetworkService.DefaultEndpointUrl\": \"{_cms.Url}\" }}, " +
                    $"\"Elnero.Splash.Player.AzureStorage\": {{ \"DownloadService.StorageUrl\": \"{_cms.Url}/media\", " +
                    $"\"DownloadService.StorageStaticFilesUrl\": \"{_cms.Url}/media\" }}, " +
                    $"\"TorroRen.Management\": {{ \"TorroRen.Management.Port\": \"{_managementPort}\" }} }}");
                // One player runs per machine (its LinuxProcessLock): another one is waited for.
                Until(() =>
                {
                    try
                    {
                        // OpenWrite creates the file if needed; Lock throws IOException while
                        // another process holds it, and the using block releases the test's own
                        // lock at once.
                        using (var stream = File.OpenWrite("/tmp/splashplayer.lock"))
                            stream.Lock(0, 0);
                        return true;
                    }
                    catch (IOException)
                    {
                        return false;
                    }
                }, "other players gone");
                // setsid: the player leads a process group of its own, which its mpv and LinuxBrowser children join.
                _player = Harness.Start("setsid", $"mono \"{Path.Combine(bin, "TorroRen.Client.exe")}\"", _playerOutput, bin);
            }

            public string Log
            {
                get
                {
                    // The log lives under bin/log in the copied folder; until the player creates
                    // it, the log reads as empty.
                    var path = Path.Combine(_root, "bin", "log", "player.log");
                    if (!File.Exists(path)) return "";
                    // The share flags let this read open a file the player is still writing; the
                    // whole file is read again on every call.
                    using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                        return reader.ReadToEnd();
                }
            }

            /// <summary>The file of the design the player logged it started playing last.</summary>
            public string Playing
            {
                get
                {
                    // The last match is the most recent start, which may already be over by the
                    // time the caller uses it.
                    var matches = Regex.Matches(Log, @"Playing design (\S+) on ");
                    return matches.Count == 0 ? null : matches[matches.Count - 1].Groups[1].Value;
                }
            }

            /// <summary>A management command's answer; empty while the management port is not open.</summary>
            public string Send(string command)
            {
                try
                {
                    // One connection per command; the reply is read until the player closes the
                    // connection.
                    using (var client = new TcpClient("127.0.0.1", _managementPort))
                    {
                        var bytes = Encoding.ASCII.GetBytes(command);
                        client.GetStream().Write(bytes, 0, bytes.Length);
                        return new StreamReader(client.GetStream()).ReadToEnd();
                    }
                }
                catch (SocketException)
                {
                    // A refused connection while the player starts reads as an empty reply, which
                    // no test's check matches, so Until keeps polling.
                    return "";
                }
            }

            public void Until(Func<bool> condition, string what) => Harness.Until(condition, () =>
            {
                string output;
                lock (_playerOutput) output = _playerOutput.ToString();
                return $"no {what}; the player wrote:\n{Tail(output)}\nthe player logged:\n{Tail(Log)}\nthe stand-in logged:\n{Tail(_cms?.Log ?? "")}";
            }, 120, () => _cms?.HasExited == true || _player?.HasExited == true);

            /// <summary>
            /// Example: a 10000-character text keeps only its characters from index 4000 on.
            /// </summary>
            private static string Tail(string text) => text.Length > 6000 ? text.Substring(text.Length - 6000) : text;

            /// <summary>Kills, one by one, the live processes of a process group (the player's, orphans included).</summary>
            private static void KillGroup(int group)
            {
                // Up to 20 rounds 250 ms apart, about 5 s; children started between rounds are
                // found by the next scan.
                for (var round = 0; round < 20; round++)
                {
                    // Only numeric /proc entries are processes; zombies (state Z) are skipped, and
                    // stat[2] is the process group compared with the started process's id, the
                    // group setsid led.
                    var members = Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(pid => pid.All(char.IsDigit))
                        .Where(pid => Stat(pid) is string[] stat && stat[0] != "Z" && stat[2] == group.ToString()).Select(int.Parse).ToList();
                    // Returns once a scan finds no live member; after the 20th round it returns
                    // anyway.
                    if (members.Count == 0) return;
                    foreach (var pid in members)
                    {
                        try
                        {
                            Process.GetProcessById(pid).Kill();
                        }
                        catch (Exception)
                        {
                            // Gone meanwhile.
                        }
                    }
                    Thread.Sleep(250);
                }
            }

            // The fields of /proc/<pid>/stat after the command name: state, ppid, pgrp, ...
            private static string[] Stat(string pid)
            {
                try
                {
                    var stat = File.ReadAllText($"/proc/{pid}/stat");
                    // Splitting after the last ')' keeps a command name holding spaces or
                    // parentheses from shifting the fields.
                    return stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                }
                catch (IOException)
                {
                    // A process that exits between the directory scan and this read gives
                    // IOException; the null then fails the pattern test in KillGroup.
                    return null;
                }
            }

            public void Dispose()
            {
                try
                {
                    if (_player != null) KillGroup(_player.Id);
                }
                finally
                {
                    _cms?.Dispose();
                    _player?.WaitForExit(5000);
                    // Removes the scenario, the copied bin and the player's log together.
                    Directory.Delete(_root, true);
                }
            }
        }
    }
}
