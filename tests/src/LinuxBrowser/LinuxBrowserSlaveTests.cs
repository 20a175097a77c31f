/*
 * Starts LinuxBrowser.exe in slave mode under mono, writes commands to its standard input and
 * reads the lines it prints. One test loads a local HTML page, checks isready before and after
 * play, and sends exit. The other closes the input and uses /proc to check that the process stops
 * using CPU. StartSlave puts each output line into a blocking collection, and Next takes lines
 * from it in order, dropping those without the wanted marker.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests.LinuxBrowser
{
    public class LinuxBrowserSlaveTests
    {
        // Drives LinuxBrowser.exe --slave the way the player's LinuxWebBrowser does: needs an X display (xvfb-run -a around the runner).
        [Fact]
        public void SlaveLoadsPageRunsPlayAndReportsTitle()
        {
            Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")), "DISPLAY is unset: run the test runner under xvfb-run -a");
            string page = Path.Combine(Path.GetTempPath(), "linuxbrowser-" + Guid.NewGuid().ToString("N") + ".html");
            File.WriteAllText(page, "<html><head><title>loaded</title><script>function play(){ setTimeout(function(){ document.title = 'ready:playing'; }, 100); }</script></head><body>test</body></html>");
            var lines = new BlockingCollection<string>();
            using (var p = StartSlave(lines))
            {
                try
                {
                    Assert.Equal("LinuxBrowser started in Slave mode", Next(lines, "started in"));
                    p.StandardInput.WriteLine("loadurl file://" + page);
                    p.StandardInput.WriteLine("isready");
                    Assert.Equal("IsReady_ReturnValue failure", Next(lines, "IsReady_ReturnValue")); // title 'loaded' is no ready state
                    p.StandardInput.WriteLine("play");
                    p.StandardInput.WriteLine("isready"); // must see the title play() sets a moment later
                    Assert.Equal("IsReady_ReturnValue ready:playing", Next(lines, "IsReady_ReturnValue"));
                    p.StandardInput.WriteLine("exit");
                    Assert.True(p.WaitForExit(30000), "LinuxBrowser did not end on 'exit'");
                }
                finally
                {
                    if (!p.HasExited) p.Kill();
                    // The page has a fresh GUID name in the shared temp folder, so it is deleted
                    // here whether or not the asserts passed.
                    File.Delete(page);
                }
            }
        }

        [Fact]
        public void SlaveIdlesOnceItsInputEnds()
        {
            var lines = new BlockingCollection<string>();
            using (var p = StartSlave(lines))
            {
                try
                {
                    Next(lines, "started in");
                    p.StandardInput.Close(); // as when the player that drives it has gone
                    // The first second lets the process react to the closed input before the
                    // baseline sample is taken, so only the following 3 s are measured.
                    System.Threading.Thread.Sleep(1000);
                    var before = CpuTicks(p.Id);
                    System.Threading.Thread.Sleep(3000);
                    Assert.True(CpuTicks(p.Id) - before < 100, "LinuxBrowser kept a core busy after its input ended"); // 1 s at 100 ticks/s
                }
                finally
                {
                    if (!p.HasExited) p.Kill();
                }
            }
        }

        /// <summary>LinuxBrowser.exe --slave with its standard input to write and its output lines gathered in lines.</summary>
        static Process StartSlave(BlockingCollection<string> lines)
        {
            // The test assembly references the browser program through its MainWindow type, so the
            // path of the executable to run comes from that type's assembly.
            string exe = new Uri(typeof(global::MainWindow).Assembly.CodeBase).LocalPath;
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" --slave") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            var p = Process.Start(psi);
            // Null data arrives when the output stream ends and is not added, so Next only ever
            // sees real lines.
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
            p.BeginOutputReadLine();
            return p;
        }

        /// <summary>The process's user and system CPU time in clock ticks (/proc/pid/stat; Mono's TotalProcessorTime is not fresh).</summary>
        static long CpuTicks(int pid)
        {
            var stat = File.ReadAllText("/proc/" + pid + "/stat");
            // The command name in parentheses may hold spaces, so the fields are split after the
            // last ')' and its space; index 0 is then the state, and indices 11 and 12 are the
            // user and system times.
            var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
            return long.Parse(fields[11]) + long.Parse(fields[12]);
        }

        static string Next(BlockingCollection<string> lines, string marker)
        {
            string line;
            // Each TryTake waits up to 60 s for one more line; lines without the marker are taken
            // and dropped, so a later call cannot see them.
            while (lines.TryTake(out line, 60000))
                if (line.Contains(marker)) return line;
            throw new Xunit.Sdk.XunitException("LinuxBrowser printed no line with '" + marker + "' within 60 s");
        }
    }
}
