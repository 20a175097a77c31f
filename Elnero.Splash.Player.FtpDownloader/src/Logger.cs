/*
 * Singleton console logger whose methods carry Conditional("DEV"). Calls to them, including the
 * evaluation of their arguments, are dropped at compile time unless the calling build defines DEV.
 */
using System;
using System.Diagnostics;

namespace Elnero.Splash.Player.FtpDownloader
{
    internal class Logger
    {
        private static readonly Logger _instance = new Logger();

        private Logger()
        {
        }

        public static Logger Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Because of this, the message strings built under WithExtraLogs in FluentFtpHelper are
        /// not even built in builds without DEV.
        /// </summary>
        [Conditional("DEV")]
        public void Debug(string message)
        {
            Console.WriteLine("DEBUG : {0}", message);
        }

        [Conditional("DEV")]
        public void Error(string message, Exception exception = null)
        {
            Console.WriteLine("ERROR : {0} -> {1}", message, exception);
        }

        [Conditional("DEV")]
        public void Warn(string message)
        {
            Console.WriteLine("WARNING: {0}", message);
        }

        [Conditional("DEV")]
        public void Info(string message)
        {
            Console.WriteLine("INFO: {0}", message);
        }
    }
}
