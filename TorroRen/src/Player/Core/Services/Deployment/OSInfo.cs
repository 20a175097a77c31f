/*
 * Works out the operating system's name, version and architecture once, in the static constructor,
 * the first time the class is used. On Windows it reads the first row of a WMI query on
 * Win32_OperatingSystem. On Unix it reads /etc/lsb-release and the output of getconf LONG_BIT
 * through a shell helper and parses them with regular expressions. On other platforms, or when
 * reading fails, the values stay empty strings and the error is logged, not thrown.
 */
using Elnero.Playback.Client.Shared.Logging;
using System;
using System.Management;
using System.Text.RegularExpressions;

namespace Player.Core.Services.Deployment
{
    internal static class OSInfo
    {
        private static readonly ILogger Logger = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        public static string Name { get; private set; }
        public static string Version { get; private set; }
        public static string Architecture { get; private set; }

        static OSInfo()
        {
            // Start empty so the properties are never null, even when no platform case matches or
            // a query throws.
            Name = string.Empty;
            Version = string.Empty;
            Architecture = string.Empty;

            switch (System.Environment.OSVersion.Platform)
            {
                case PlatformID.Win32NT:
                case PlatformID.Win32Windows:
                    InitializeAsWindows();
                    break;
                case PlatformID.Unix:
                    InitializeAsLinux();
                    break;
            }
        }

        private static void InitializeAsWindows()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Caption,Version,OSArchitecture FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementObject entry in searcher.Get())
                    {
                        Name = entry["Caption"].ToString();
                        Version = entry["Version"].ToString();
                        // The WMI architecture text gains an "s", so "64-bit" becomes "64-bits".
                        Architecture = string.Format("{0}s", entry["OSArchitecture"]);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.ErrorFormat("Failed to retrieve the OS information, error msg : {0}", e.Message);
            }
        }

        private static void InitializeAsLinux()
        {
            try
            {
                string release = TorroRen.Environment.Shell.RunShellCommand("cat", "/etc/lsb-release");
                string bits = TorroRen.Environment.Shell.RunShellCommand("getconf", "LONG_BIT");

                // With no release text nothing is set, so Architecture stays empty as well even
                // when getconf succeeded.
                if (release != null)
                {
                    Regex quotedNameRegEx = new Regex("DISTRIB_DESCRIPTION=\"(?<value>.*)\"");
                    Regex unquotedNameRegEx = new Regex("DISTRIB_DESCRIPTION=(?<value>.*)");
                    Regex releaseRegEx = new Regex("DISTRIB_RELEASE=(?<value>.*)");

                    string name = null;
                    string version = null;

                    // Each line may fill a value still empty; the quoted pattern is tried before
                    // the unquoted one, so DISTRIB_DESCRIPTION="X 1.0" gives X 1.0 without quotes,
                    // and once found the value is not overwritten by later lines.
                    foreach (string line in release.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        name = Coalesce(name, () => Match(quotedNameRegEx, line), () => Match(unquotedNameRegEx, line));
                        version = Coalesce(version, () => Match(releaseRegEx, line));
                    }

                    Name = Coalesce(name, () => string.Empty);
                    // Falls back to the runtime's OS version when the file has no DISTRIB_RELEASE
                    // line.
                    Version = Coalesce(version, () => System.Environment.OSVersion.Version.ToString());
                    // Trim drops the newline from the command output, so "64\n" becomes "64-bits".
                    Architecture = bits.Trim() + "-bits";
                }
            }
            catch (Exception e)
            {
                Logger.ErrorFormat("Failed to retrieve the OS information, error msg : {0}", e.Message);
            }
        }

        /// <summary>
        /// Returns the named group "value", or null when the line does not match.
        /// </summary>
        private static string Match(Regex regex, string line)
        {
            var match = regex.Match(line);
            if (!match.Success) return null;
            return match.Groups["value"].Value;
        }

        /// <summary>
        /// Tries b, then c, stopping at the first non-empty result.
        /// </summary>
        private static string Coalesce(string a, Func<string> b, Func<string> c)
        {
            return Coalesce(Coalesce(a, b), c);
        }

        /// <summary>
        /// b runs only when a is null or empty, so later patterns are skipped once a value is
        /// found.
        /// </summary>
        private static string Coalesce(string a, Func<string> b)
        {
            if (string.IsNullOrEmpty(a))
            {
                return b();
            }
            return a;
        }
    }
}
