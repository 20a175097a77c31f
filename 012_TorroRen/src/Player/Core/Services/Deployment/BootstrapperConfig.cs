using System;
using System.Diagnostics;
using System.IO;

namespace TorroRen.Bootstrapper
{
    /// <summary>
    /// How the bootstrapper starts the player's processes under Mono, so an updater (the zombie)
    /// can be started the same way. Read from etc/bootstrapper.conf ("MonoExe=..." and
    /// "MonoArgs=..." lines) when it exists; otherwise the Mono running this process, with no
    /// extra arguments.
    /// </summary>
    public class Config
    {
        public const string FileName = "bootstrapper.conf";

        public string MonoExe { get; set; }

        public string MonoArgs { get; set; }

        public static Config LoadConfig()
        {
            var config = new Config { MonoExe = CurrentMonoExe(), MonoArgs = string.Empty };
            var path = Path.Combine(Paths.EtcDirectory, FileName);
            if (!File.Exists(path))
                return config;

            foreach (var line in File.ReadAllLines(path))
            {
                var separator = line.IndexOf('=');
                if (separator <= 0)
                    continue;

                var key = line.Substring(0, separator).Trim();
                var value = line.Substring(separator + 1).Trim();
                if (string.Equals(key, "MonoExe", StringComparison.OrdinalIgnoreCase) && value.Length > 0)
                    config.MonoExe = value;
                else if (string.Equals(key, "MonoArgs", StringComparison.OrdinalIgnoreCase))
                    config.MonoArgs = value;
            }
            return config;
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
