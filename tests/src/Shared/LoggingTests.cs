/*
 * Checks that DebugFormat, given text that holds braces and no arguments, writes that text
 * unchanged to the log file. The log file lives in a temporary directory.
 */
using System;
using System.IO;
using Elnero.Playback.Client.Shared.Logging;
using Xunit;

namespace Tests.Shared
{
    public class LoggingTests
    {
        [Fact]
        public void FormatCallWhoseFormatCannotBeAppliedWritesTheTextAsItIs()
        {
            var directory = Path.Combine(Path.GetTempPath(), "log-" + Guid.NewGuid().ToString("N"));
            LogManager.LogFileDirectory = directory;
            try
            {
                // As the zones log their bounds: text holding braces, no arguments.
                LogManager.GetLogger(GetType()).DebugFormat("Size change from {X=0,Y=0,Width=640,Height=720} to {X=0,Y=0,Width=320,Height=360}");
                Assert.Contains("Size change from {X=0,Y=0,Width=640,Height=720} to {X=0,Y=0,Width=320,Height=360}",
                    File.ReadAllText(Path.Combine(directory, LogManager.LogFileName)));
            }
            finally
            {
                // Cleared before the directory is deleted, so later logging no longer points into
                // it.
                LogManager.LogFileDirectory = null;
                Directory.Delete(directory, true);
            }
        }
    }
}
