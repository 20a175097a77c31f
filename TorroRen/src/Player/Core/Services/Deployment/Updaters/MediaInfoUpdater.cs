/*
 * Updater for the package installed under Paths.MediaInfoDirectory. It downloads a zip from the
 * static files location under /player/mediainfo/, skips validation, and only logs and records the
 * outcome, with no restart or shutdown after installing.
 */
using System;
using Elnero.Playback.Client.Shared.EventLog.Enumerations;
using Elnero.Splash.Player.Deployment;
using Elnero.Playback.Client.Shared.Download.Enumerations;
using TorroRen;
using TorroRen.Bootstrapper;
using TorroRen.Common;
using TorroRen.ServiceStack;
using FileType = Elnero.Playback.Client.Shared.Download.Enumerations.FileType;

namespace Player.Core.Services.Deployment.Updaters
{
    internal sealed class MediaInfoUpdater : BaseUpdater
    {
        public MediaInfoUpdater()
        {
            ServiceManager.EventLogService.RegisterSource(EventSourceID, "MediaInfoUpdater");
        }

        /// <summary>
        /// Validation is off, so the installed folder is named after the requested version.
        /// </summary>
        protected override bool PerformValidation
        {
            get { return false; }
        }

        protected override string TargetFolder
        {
            get { return Paths.MediaInfoDirectory; }
        }

        protected override FileType UpdateFileType
        {
            get { return FileType.Zip; }
        }
        

        /// <summary>
        /// Only records success; unlike the other two updaters here, nothing is restarted or shut
        /// down afterwards.
        /// </summary>
        protected override void OnUpdateInstalled(Version v, string path)
        {
            string message = "The update was installed successfully to [" + path + "]";
            Logger.Info(message);
            ServiceManager.EventLogService.WriteEntry(MediaInfoUpdater.EventSourceID, LogType.Lifecycle, Elnero.Playback.Client.Shared.EventLog.Enumerations.Level.Information, message);
        }

        protected override void OnUpdateFailed(Exception e)
        {
            Logger.Warn("The update operation failed", e);
            if (ServiceManager.EventLogService != null)
            {
                ServiceManager.EventLogService.WriteEntry(MediaInfoUpdater.EventSourceID, LogType.Lifecycle, Elnero.Playback.Client.Shared.EventLog.Enumerations.Level.Error, "The update operation failed", e);
            }
        }

        protected override string GenerateFileName(Version requestedVersion)
        {
            var processType = ProcessType.Unknown;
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
            return string.Format("MediaInfo_{0}_{1}_{2}.{3}", requestedVersion, author, processType, packageExtension);
        }

        /// <summary>
        /// If the combined string is not an absolute URI this throws, and Update lets the exception
        /// reach its caller.
        /// </summary>
        protected override Uri GetUpdateFileUri(Version requestedVersion)
        {
            string fileName = GenerateFileName(requestedVersion);
            Uri updateFileUri;
            if (Uri.TryCreate(StorageStaticFilesUrl + "/player/mediainfo/" + fileName, UriKind.Absolute, out updateFileUri))
                return updateFileUri;
            throw new Exception("Could not generate the uri for MediaInfo update file.");
        }

        internal static readonly Guid EventSourceID = new Guid("09B5DE6E-FD29-488D-8E7D-2AAC0276C85B");
    }
}
