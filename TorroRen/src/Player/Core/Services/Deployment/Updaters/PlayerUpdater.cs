/*
 * Updater for the player's own binaries. It downloads from the versions path of the main storage
 * URL, validates the package against the running API version, and installs it under
 * Paths.BinaryDirectory. After installing, it starts zombie.exe from the new folder with the
 * current and bootstrap process IDs, then queues an application shutdown.
 */
using System;
using System.Diagnostics;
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
    internal sealed class PlayerUpdater : BaseUpdater
    {
        /// <summary>
        /// Process ID supplied by the creator and passed to zombie.exe as /bootstrappid.
        /// </summary>
        private readonly int _bootstrapProcessId;

        public PlayerUpdater(int bootstrapProcessId)
        {
            ServiceManager.EventLogService.RegisterSource(EventSourceID, "PlayerUpdater");
            _bootstrapProcessId = bootstrapProcessId;
        }

        /// <summary>
        /// Validation is on, so the folder name comes from the version read out of the package, and
        /// packages not newer than the running version are refused.
        /// </summary>
        protected override bool PerformValidation
        {
            get { return true; }
        }

        protected override string TargetFolder
        {
            get { return Paths.BinaryDirectory; }
        }

        protected override FileType UpdateFileType
        {
            get { return FileType.Zip; }
        }

        /// <summary>
        /// If ExecuteZombie throws, the exception is rethrown before the shutdown is queued.
        /// BaseUpdater then reports it through OnUpdateFailed and resets progress, so the update
        /// can be attempted again.
        /// </summary>
        protected override void OnUpdateInstalled(Version v, string path)
        {
            string message = "The update was installed successfully to [" + path + "]";
            Logger.Info(message);
            ServiceManager.EventLogService.WriteEntry(PlayerUpdater.EventSourceID, LogType.Lifecycle, Elnero.Playback.Client.Shared.EventLog.Enumerations.Level.Information, message);

            try
            {
                ExecuteZombie(path);
            }
            catch (Exception e)
            {
                Logger.Warn(@"Failed to start zombie process", e);
                throw;
            }

            ThreadPool.QueueUserWorkItem(ts => Application.Shutdown());
        }

        protected override void OnUpdateFailed(Exception e)
        {
            Logger.Warn("The update operation failed", e);
            if (ServiceManager.EventLogService != null)
            {
                ServiceManager.EventLogService.WriteEntry(PlayerUpdater.EventSourceID, LogType.Lifecycle, Elnero.Playback.Client.Shared.EventLog.Enumerations.Level.Error, "The update operation failed", e);
            }
        }

        /// <summary>
        /// On Windows zombie.exe runs directly. On Unix the configured MonoExe is started, with the
        /// optional MonoArgs and then the zombie path as arguments. Any other platform throws
        /// PlatformNotSupportedException. Example on Unix with MonoArgs --debug, player PID 100 and
        /// bootstrap PID 50: the arguments hold --debug, the zombie path, then /playerpid=100
        /// /bootstrappid=50, separated by extra spaces.
        /// </summary>
        private void ExecuteZombie(string pathToUpdate)
        {
            var config = Config.LoadConfig();
            var startInfo = new ProcessStartInfo();
            var zombiePath = Path.Combine(pathToUpdate, "zombie.exe");

            switch (System.Environment.OSVersion.Platform)
            {
                case PlatformID.Win32NT:
                    startInfo.FileName = zombiePath;
                    break;
                case PlatformID.Unix:
                    startInfo.FileName = config.MonoExe;
                    if(!string.IsNullOrEmpty(config.MonoArgs))
                        startInfo.Arguments += " " + config.MonoArgs + " ";
                    
                    startInfo.Arguments += " " + zombiePath + " ";

                    break;
                default:
                    throw new PlatformNotSupportedException();
            }
        
            startInfo.Arguments += 
                string.Format(" /playerpid={0} /bootstrappid={1} ", Process.GetCurrentProcess().Id, _bootstrapProcessId);
            startInfo.UseShellExecute = true;
            Process.Start(startInfo);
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
            return string.Format("Elnero Splash Player_{0}_{1}_{2}_update.{3}", requestedVersion, author, processType, packageExtension);
        }

        /// <summary>
        /// Unlike the other two updaters, this reads StorageUrl rather than StorageStaticFilesUrl,
        /// under /player/versions/.
        /// </summary>
        protected override Uri GetUpdateFileUri(Version requestedVersion)
        {
            string fileName = GenerateFileName(requestedVersion);
            Uri updateFileUri;
            if (Uri.TryCreate(StorageUrl + "/player/versions/" + fileName, UriKind.Absolute, out updateFileUri))
                return updateFileUri;
            throw new Exception("Could not generate the uri for Player update file.");
        }

        internal static readonly Guid EventSourceID = new Guid("C4C1F571-44AB-4C0B-874E-F38C377A15F7");
    }
}
