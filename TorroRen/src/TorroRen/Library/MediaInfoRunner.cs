/*
 * Runs the MediaInfo command-line tool on a media file to read its duration in milliseconds and
 * its video width and height. GetFileDuration first asks for the Video stream's duration, width
 * and height on one dash-separated line. If no positive duration comes back, it runs the tool
 * again and asks the General section for duration alone. The tool's path comes from configuration
 * on Windows and is fixed on other platforms, and each line the tool writes to standard error is
 * logged. Inside the main try block, a missing tool, a timeout or an exception gives back whatever
 * was filled so far, and unset fields stay zero.
 */
using System.Diagnostics;
using System.Reflection;
using Elnero.Playback.Client.Shared.Logging;
using Elnero.Playback.Client.Shared.IO;
using TorroRen.Bootstrapper;
using TorroRen.ServiceStack;
using Hyena;
using System;

namespace TorroRen.Library
{
    /// <summary>
    /// A zero in any field means the value could not be read, because only positive parsed numbers
    /// are ever stored.
    /// </summary>
    public class MediaInfo
    {
        public int DurationInMs { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class MediaInfoRunner
    {
        /// <summary>
        /// Wait limit for each tool run, in milliseconds: 240000 ms is four minutes.
        /// </summary>
        private const int _timeout = 240000;

        private static readonly ILogger _logger = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        public MediaInfo GetFileDuration(string filePathParam)
        {
            string filePath = filePathParam;
            if (filePath.StartsWith("file:///"))
                filePath = new Uri(filePath).LocalPath;

            MediaInfo result = new MediaInfo();

            try
            {
                // If the tool is absent, no process is started and an all-zero result is returned.
                if (!File.Exists(new Uri(GetMediaInfoPath())))
                {
                    _logger.Debug("Mediainfo not found. File will not be analyzed for duration");
                    return new MediaInfo();     // Return empty object
                }
                string output;
                ProcessStartInfo startInfo = GetStartInfo(filePath, true);

                // Create process, start it, read the output, then clean up
                using (Process process = new Process { StartInfo = startInfo })
                {
                    process.Start();
                    // The handler is attached before BeginErrorReadLine starts the asynchronous
                    // reads that raise it. Draining stderr this way keeps that pipe from filling
                    // while stdout is read.
                    process.ErrorDataReceived += logErrors;
                    process.BeginErrorReadLine();
                    // ReadLine blocks until the tool prints its first line or closes its output,
                    // so the timeout below only starts counting after that.
                    output = process.StandardOutput.ReadLine();
                    // On timeout the tool is killed and the result, still all zero at this point,
                    // is returned.
                    if (!process.WaitForExit(_timeout))
                    {
                        _logger.Warn(string.Format("Timed out getting duration of {0} for F&P. Defaulting to original design duration.", filePath));
                        process.Kill();
                        return result;
                    }
                }

                // Output "12345-1920-1080" splits into three parts, giving 12345 ms, 1920 and
                // 1080. Any other number of parts leaves all three fields at zero, and a part that
                // is not a whole number, such as "12.5", fails TryParse and stays zero.
                string[] durationWidthHeight = output.Split('-');

                if (durationWidthHeight.Length == 3)
                {
                    int durationInMs = 0;
                    if (!string.IsNullOrEmpty(durationWidthHeight[0]))
                        if (int.TryParse(durationWidthHeight[0], out durationInMs))
                            if (durationInMs > 0)
                                result.DurationInMs = durationInMs;

                    int width = 0;
                    if (!string.IsNullOrEmpty(durationWidthHeight[1]))
                        if (int.TryParse(durationWidthHeight[1], out width))
                            if (width > 0)
                                result.Width = width;

                    int height = 0;
                    if (!string.IsNullOrEmpty(durationWidthHeight[2]))
                        if (int.TryParse(durationWidthHeight[2], out height))
                            if (height > 0)
                                result.Height = height;
                }

                // A zero duration, whether from a missing, malformed or non-positive first answer,
                // triggers a second run for the duration alone. Width and height from the first
                // run are kept.
                if (result.DurationInMs == 0)
                {
                    startInfo = GetStartInfo(filePath, false);
                    int durationInt;

                    // Create process, start it, read the output, then clean up
                    using (Process process = new Process { StartInfo = startInfo })
                    {
                        process.Start();
                        process.ErrorDataReceived += logErrors;
                        process.BeginErrorReadLine();
                        output = process.StandardOutput.ReadLine();
                        // A timeout here returns the result with whatever width and height the
                        // first run set, but no duration.
                        if (!process.WaitForExit(_timeout))
                        {
                            _logger.Warn(string.Format("Timed out trying to get the duration of {0} for F&P. Will default to original design duration.", filePath));
                            process.Kill();
                            return result;
                        }
                    }

                    // Here the whole first line must parse as a positive integer: "8000" sets 8000
                    // ms.
                    if (int.TryParse(output, out durationInt))
                        if (durationInt > 0)
                            result.DurationInMs = durationInt;

                    if (result.DurationInMs == 0)
                    {
                        _logger.Warn("Could not find duration of video for F&P");
                    }
                    else
                    {
                        _logger.Debug("Successfully got duration of video for F&P");
                    }
                }
            }

            catch (Exception e)
            {
                _logger.Warn("Failed to get duration of F&P file. Defaulting to original design duration", e);
            }

            return result;
        }

        /// <summary>
        /// Redirecting both output streams requires UseShellExecute to be false. When firstTry is
        /// true the Video template printing duration-width-height is used; otherwise the General
        /// template printing duration only.
        /// </summary>
        private static ProcessStartInfo GetStartInfo(string filePath, bool firstTry)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;   // Don't Show Window
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;
            startInfo.FileName = GetMediaInfoPath();

            // The path is wrapped in double quotes on the command line, so any double quote inside
            // it is backslash-escaped: a"b becomes a\"b.
            string escapedPath = filePath == null ? null : filePath.Replace("\"", "\\\"");

            if (firstTry)
                startInfo.Arguments = string.Format("--Inform=\"Video;%Duration%-%Width%-%Height%\" \"{0}\"", escapedPath);
            else
                startInfo.Arguments = string.Format("--Inform=\"General;%Duration%\" \"{0}\"", escapedPath);

            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            return startInfo;
        }

        /// <summary>
        /// On Windows the executable is found under the bootstrapper's MediaInfo directory, in the
        /// subfolder named by configuration. Other platforms use the fixed system path.
        /// </summary>
        private static string GetMediaInfoPath()
        {
            string mediaInfoPath = ServiceManager.ConfigurationService.GetValue(
                               "TorroRen.Library",
                               "MediaInfoRunner.MediaInfoVersion");

            if (PlatformDetection.IsWindows)
            {
                return Hyena.Paths.Combine(Bootstrapper.Paths.MediaInfoDirectory, mediaInfoPath, "MediaInfo.exe");
            }
            else
            {
                return "/usr/bin/mediainfo";
            }
        }
        
        private void logErrors(object sender, DataReceivedEventArgs e)
        {
            // The end of the stream arrives as null.
            if (e.Data != null)
                _logger.Error(e.Data);
        }
    }
}
