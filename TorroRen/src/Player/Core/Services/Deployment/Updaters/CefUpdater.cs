/*
 * Updater for the package installed under Paths.CefDirectory. It downloads a zip from the static
 * files location under /player/cef/, skips validation, and restarts the application after a
 * successful install.
 */
using System;
using System.IO;
using System.Threading;
using Elnero.Playback.Client.Shared.EventLog.Enumerations;
using Elnero.Splash.Player.Deployment;
using Elnero.Playback.Client.Shared.Download.Enumerations;
using TorroRen;
using TorroRen.Bootstrapper;
using TorroRen.ServiceStack;
using Directory = Elnero.Playback.Client.Shared.IO.Directory;
using File = Elnero.Playback.Client.Shared.IO.File;
using Application = TorroRen.ServiceStack.Application;

namespace Player.Core.Services.Deployment.Updaters
{
    internal sealed class CefUpdater : BaseUpdater
    {
        public CefUpdater()
        {
            ServiceManager.EventLogService.RegisterSource(EventSourceID, "CefUpdater");
        }

        /// <summary>
        /// With validation off, BaseUpdater installs into a folder named after the requested
        /// version, not one read from the package.
        /// </summary>
        protected override bool PerformValidation
        {
            get { return false; }
        }

        protected override string TargetFolder
        {
            get { return Paths.CefDirectory; }
        }

        protected override FileType UpdateFileType
        {
            get { return FileType.Zip; }
        }

        /// <summary>
        /// Restart is queued on the thread pool, so this method returns and the update thread's
        /// cleanup runs without waiting for the restart.
        /// </summary>
        protected override void OnUpdateInstalled(Version v, string path)
        {
            string message = "The update was installed successfully to [" + path + "]";
            Logger.Info(message);
            ServiceManager.EventLogService.WriteEntry(CefUpdater.EventSourceID, LogType.Lifecycle, Elnero.Playback.Client.Shared.EventLog.Enumerations.Level.Information, message);

            ThreadPool.QueueUserWorkItem(ts => Application.Restart());
        }

        protected override void OnUpdateFailed(Exception e)
        {
            Logger.Warn("The update operation failed", e);
            if (ServiceManager.EventLogService != null)
            {
                ServiceManager.EventLogService.WriteEntry(CefUpdater.EventSourceID, LogType.Lifecycle, Elnero.Playback.Client.Shared.EventLog.Enumerations.Level.Error, "The update operation failed", e);
            }
        }

        protected override string GenerateFileName(Version requestedVersion)
        {
           
            var processType = ProcessTypeHelper.GetCurrentProcessType(); 
            string author = string.Empty;
            string packageExtension = string.Empty;

            if (System.Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                author = "windows";
                packageExtension = "zip";
            }
            else if (System.Environment.OSVersion.Platform == PlatformID.Unix) 
            {
                author = "linux";
                packageExtension = "zip";
            }
            return string.Format("CEF_{0}_{1}_{2}.{3}", requestedVersion, author, processType, packageExtension);
        }

        /// <summary>
        /// The same name from GenerateFileName is appended under /player/cef/ of the static files
        /// URL. If the result is not an absolute URI this throws, and Update lets the exception
        /// reach its caller.
        /// </summary>
        protected override Uri GetUpdateFileUri(Version requestedVersion)
        {
            string fileName = GenerateFileName(requestedVersion);
            Uri updateFileUri;
            if (Uri.TryCreate(StorageStaticFilesUrl + "/player/cef/" + fileName, UriKind.Absolute, out updateFileUri))
                return updateFileUri;
            throw new Exception("Could not generate the uri for CEF update file.");
        }

        internal static readonly Guid EventSourceID = new Guid("82225EF8-924E-43D9-9813-EFFD7FFDC230");
    }
}
