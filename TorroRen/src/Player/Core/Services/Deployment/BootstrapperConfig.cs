using System;
using System.Diagnostics;
using System.IO;

namespace TorroRen.Bootstrapper
{
    /// <summary>
    /// How the bootstrapper starts the player's processes under Mono, so an updater (the zombie)
    /// can be started the same way: the Mono running this process, with no extra arguments.
    /// </summary>
    public class Config
    {
        public string MonoExe { get; set; }

        public string MonoArgs { get; set; }

        public static Config LoadConfig()
        {
            return new Config { MonoExe = CurrentMonoExe(), MonoArgs = string.Empty };
        }

        private static string CurrentMonoExe()
        {
            try
            {
                var fileName = Process.GetCurrentProcess().MainModule.FileName;
                if (Path.GetFileNameWithoutExtension(fileName).StartsWith("mono", StringComparison.OrdinalIgnoreCase))
                    return fileName;
            }
            catch (Exception)
            {
            }
            return "mono";
        }
    }
}
