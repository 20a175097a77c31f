/*
 * Runs an external program directly, without a shell, and returns everything it wrote to standard
 * output. Any standard error text is logged as a warning. The exit code is not checked, and a
 * program that cannot be started throws out of RunShellCommand after the finally block releases
 * what was opened.
 */
using System.Diagnostics;
using System.IO;

namespace TorroRen.Environment
{
    using Elnero.Playback.Client.Shared;
    using Elnero.Playback.Client.Shared.Logging;

    public static class Shell
    {
        private static readonly ILogger logger =
          LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static string RunShellCommand(string filename)
        {
            return RunShellCommand(filename, string.Empty);
        }

        public static string RunShellCommand(string filename, string arguments)
        {
            var startInfo = new ProcessStartInfo();
            startInfo.FileName = filename;
            if (arguments != string.Empty) { startInfo.Arguments = arguments; }
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            // UseShellExecute must be false for the output streams to be redirected.
            startInfo.UseShellExecute = false;

            string output;
            string errors;
            Process process = null;
            StreamReader processOutput = null;
            StreamReader processError = null;

            try
            {
                process = Process.Start(startInfo);
                processOutput = process.StandardOutput;
                processError = process.StandardError;
                // Standard error is drained in the background while standard output is read, so
                // the child cannot stall on a full error pipe while this thread waits on output.
                var errorsTask = processError.ReadToEndAsync();

                output = processOutput.ReadToEnd();
                errors = errorsTask.Result;
                process.WaitForExit();
            }
            finally
            {
                if (process != null) { process.Close(); }
                if (processOutput != null) { processOutput.Dispose(); }
                if (processError != null) { processError.Dispose(); }
            }

            if (errors.Trim().Length > 0) { logger.WarnFormat("Error output while running shell command {0} : {1}", filename, errors); }

            // Output is returned raw with its trailing newline; callers strip it.
            return output;
        }
    }
}
