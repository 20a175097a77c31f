using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Elnero.Splash.Player.Watchdog
{
    /// <summary>
    /// The running player: a mono process whose command line names TorroRen.Client.exe. The player
    /// writes no pid file (its LinuxProcessLock only locks /tmp/splashplayer.lock), so it is found
    /// through /proc.
    /// </summary>
    public static class Player
    {
        public const string ExeName = "TorroRen.Client.exe";

        public static void Kill()
        {
            var ownId = Process.GetCurrentProcess().Id;
            var found = false;
            foreach (var directory in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(directory), out pid) || pid == ownId)
                {
                    continue;
                }

                string commandLine;
                try
                {
                    commandLine = File.ReadAllText(Path.Combine(directory, "cmdline"));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    continue;
                }

                // The player's own mono process, not a wrapper (such as xvfb-run) that names it among its arguments.
                var args = commandLine.Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                if (args.Length > 1 && Path.GetFileName(args[0]).StartsWith("mono") && args.Skip(1).Any(arg => Path.GetFileName(arg) == ExeName))
                {
                    found = true;
                    Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss,fff} Killing player process [{1}]", DateTime.Now, pid);
                    try
                    {
                        Process.GetProcessById(pid).Kill();
                    }
                    catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is Win32Exception)
                    {
                        Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss,fff} Could not kill player process [{1}]: {2}", DateTime.Now, pid, ex.Message);
                    }
                }
            }

            if (!found)
            {
                Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss,fff} No running player process [{1}] to kill", DateTime.Now, ExeName);
            }
        }
    }
}
