using System;
using System.Diagnostics;

namespace Elnero.Playback.Client.Shared.Communication.Http
{
    public static class WhichHelper
    {
        /// <summary>
        /// True when `which` finds the program on the PATH.
        /// </summary>
        public static bool IsProgramInstalled(string name)
        {
            try
            {
                var startInfo = new ProcessStartInfo("which", name)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var process = Process.Start(startInfo))
                {
                    process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return process.ExitCode == 0;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
