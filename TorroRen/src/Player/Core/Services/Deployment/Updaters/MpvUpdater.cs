/*
 * Fetches and installs mpv player files through BaseUpdater, supplying the target folder, file
 * type, a download file name and its URI, with validation turned off. The file name joins the
 * requested version, the OS and the current process type, and the URI places it under
 * StorageStaticFilesUrl. A successful install is logged, written to the event log, and followed by
 * an application restart; a failure is logged as a warning and an event log error. The constructor
 * registers the event source that these handlers write to.
 */
using Elnero.Playback.Client.Shared.Download.Enumerations;
using Elnero.Playback.Client.Shared.EventLog.Enumerations;
using Elnero.Splash.Player.Deployment;
using TorroRen.Common;
using TorroRen.IO;
using TorroRen.ServiceStack;
using System;
using System.Threading;
using FileType = Elnero.Playback.Client.Shared.Download.Enumerations.FileType;

namespace Player.Core.Services.Deployment.Updaters
{
    internal sealed class MpvUpdater : BaseUpdater
    {
        /// <summary>
        /// Returns false, so the base class skips whatever step this flag controls.
        /// </summary>
        protected override bool PerformValidation => false;
        protected override string TargetFolder => TorroRen.Environment.Paths.RelativeMpvDirectoryRoot;
        protected override FileType UpdateFileType => FileType.Mpv;

        /// <summary>
        /// Fixed identifier for this updater's event log entries, registered in the constructor
        /// under the name "MpvUpdater".
        /// </summary>
        internal static readonly Guid EventSourceID = new Guid("11C85476-460D-4ED6-BF31-EEF51691577F");

        public MpvUpdater()
        {
            ServiceManager.EventLogService.RegisterSource(EventSourceID, "MpvUpdater");
        }

        protected override void OnUpdateInstalled(Version v, string path)
        {
            string message = "The update was installed successfully to [" + path + "]";

            Logger.Info(message);

            ServiceManager.EventLogService.WriteEntry(EventSourceID, LogType.Application, Level.Information, message);

            // Queued on the thread pool rather than called directly, so this handler returns
            // before the restart begins.
            System.Threading.ThreadPool.QueueUserWorkItem(ts => Application.Restart());
        }

        protected override void OnUpdateFailed(Exception e)
        {
            Logger.Warn("The update operation failed", e);

            if (ServiceManager.EventLogService != null)
                ServiceManager.EventLogService.WriteEntry(EventSourceID, LogType.Application, Level.Error, "The update operation failed", e);
        }

        protected override string GenerateFileName(Version requestedVersion)
        {
            var processType = ProcessTypeHelper.GetCurrentProcessType();
            string os = string.Empty, extension = string.Empty;

            if (System.Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                os = "windows";
                extension = "zip";
            }
            else if (System.Environment.OSVersion.Platform == PlatformID.Unix)
            {
                os = "linux";
                extension = "zip";
            }

            // Version 1.2.3 on Windows gives "Mpv_1.2.3_windows_<processType>.zip"; on any other
            // platform os and extension stay empty.
            return string.Format("Mpv_{0}_{1}_{2}.{3}", requestedVersion, os, processType, extension);
        }

        protected override Uri GetUpdateFileUri(Version requestedVersion)
        {
            var fileName = GenerateFileName(requestedVersion);
            Uri result;
            // Only an absolute URI is accepted; any other result throws.
            if (Uri.TryCreate(StorageStaticFilesUrl + "/player/mpv/" + fileName, UriKind.Absolute, out result))
                return result;

            throw new Exception("Could not generate the uri for MPV update file.");
        }
    }
}
