/*
 * Converts a TorroRen.Common.Design into the playlist Design model by copying each property one to
 * one into a new object, so later reassignments on the source leave the result alone. Only the
 * properties named in the initializer are set; any other property of the target keeps its default.
 * The conversion is stateless and can be called from anywhere.
 */
using Elnero.Playback.Client.Shared.Enumerations;
using Elnero.Playback.Client.Shared.Download.Enumerations;

namespace TorroRen.Playlist.Models
{
    public class Converter
    {
        /// <summary>
        /// A null design throws NullReferenceException on the first property read, before any
        /// object is built.
        /// </summary>
        public static Design Design(TorroRen.Common.Design design)
        {
            // Stretch and DownloadPriority are converted by casting, which keeps the numeric
            // value: C# enum casts do not check that the value is defined, so an unknown value
            // arrives unchanged instead of failing. The external additional files settings
            // (folder, FTP server, directory, login, refresh and expiration delays, name pattern)
            // are passed through with no validation here.
            return new Design
            {
                Attributes = design.Attributes,
                BundleID = design.BundleID,
                BundleOrder = design.BundleOrder,
                Checksum = design.Checksum,
                ContentTypeID = design.ContentTypeID,
                DesignGroup = design.DesignGroup,
                DesignID = design.DesignID,
                Width = design.Width,
                Height = design.Height,
                Volume = design.Volume,
                Stretch = (Stretch)design.Stretch,
                URN = design.URN,
                Saturation = design.Saturation,
                DurationMs = design.DurationMs,
                IsPriority = design.IsPriority,
                ProgrammaticUrl = design.ProgrammaticUrl,
                DownloadPriority = (FileDownloadPriority)design.DownloadPriority,
                DisableTransitions = design.DisableTransitions,
                DoNotPlay = design.DoNotPlay,
                PlayToEnd = design.PlayToEnd,
                ValidFromUtc = design.ValidFromUtc,
                ValidUntilUtc = design.ValidUntilUtc,
                ForceFullScreen = design.ForceFullScreen,
                ProgrammaticModeID = design.ProgrammaticModeID,
                EnableExternalAdditionalFiles = design.EnableExternalAdditionalFiles,
                SkipSpotIfEmptyVast = design.SkipSpotIfEmptyVast,
                TriggeredByBundleID = design.TriggeredByBundleID,
                PlayExternalFileAsDesign = design.PlayExternalFileAsDesign,
                ExternalAdditionalFilesFolderName = design.ExternalAdditionalFilesFolderName,
                ExternalAdditionalFilesFTPServer = design.ExternalAdditionalFilesFTPServer,
                ExternalAdditionalFilesFTPPassword = design.ExternalAdditionalFilesFTPPassword,
                ExternalAdditionalFilesFTPUsername = design.ExternalAdditionalFilesFTPUsername,
                ExternalAdditionalFilesFTPDirectory = design.ExternalAdditionalFilesFTPDirectory,
                ExternalAdditionalFilesRefreshRateInMin = design.ExternalAdditionalFilesRefreshRateInMin,
                ExternalAdditionalFileAsDesignNamePattern = design.ExternalAdditionalFileAsDesignNamePattern,
                ExternalAdditionalFilesExpirationDelayInMin = design.ExternalAdditionalFilesExpirationDelayInMin
            };
        }
    }
}
