using System;
using System.Reflection;
using Elnero.Playback.Client.Shared.Logging;

namespace Elnero.Playback.Client.Shared {
    /// <summary>
    /// Thread bodies: an exception ends the thread with a log entry rather than the process.
    /// </summary>
    public static class Threading {
        private static readonly ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void ThreadStart(Action action) {
            try {
                action();
            } catch (Exception ex) {
                logger.Error("Unhandled exception in thread [" + System.Threading.Thread.CurrentThread.Name + "]", ex);
            }
        }

        public static void ThreadStart<T>(Action<T> action, T state) {
            ThreadStart(() => action(state));
        }
    }
}
