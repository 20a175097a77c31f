/*
 * Converts forward-and-store file and design records between the shared client models and the
 * library and playlist interfaces, in both directions for files and one way for designs. Each
 * overload is a lazy Select, so no objects are built until the result is enumerated, and each new
 * enumeration builds fresh copies. A null sequence throws when the method is called, while a null
 * element throws only once enumeration reaches it.
 */
using System.Collections.Generic;
using System.Linq;
using TorroRen.Library;
using TorroRen.Playlist.Interfaces;
using Elnero.Playback.Client.Shared.ForwardAndStore.Models;
using ForwardAndStoreFile = Elnero.Playback.Client.Shared.ForwardAndStore.Models.ForwardAndStoreFile;

namespace TorroRen.ForwardAndStore
{
    /// <summary>
    /// The static class holds no state, so its overloads can be called in any order. Each overload
    /// is picked by the element type of its argument.
    /// </summary>
    internal static class ModelMapper
    {
        /// <summary>
        /// Maps shared-model files to library files, copying FTP credentials, the local folder,
        /// media size, duration and download status field by field.
        /// </summary>
        internal static IEnumerable<IForwardAndStoreFile> ConvertFrom(IEnumerable<ForwardAndStoreFile> files)
        {
            // The lambda copies values only and keeps no reference to the source element.
            return files.Select((x) =>
            {
                // The Cast afterwards changes only the element type the caller sees to the
                // interface, and enumeration stays deferred.
                return new TorroRen.Library.ForwardAndStoreFile
                {
                    FileID = x.FileID,
                    Checksum = x.Checksum,
                    DurationInMs = x.DurationInMs,
                    FileName = x.FileName,
                    FtpDirectory = x.FtpDirectory,
                    FtpPassword = x.FtpPassword,
                    FtpServer = x.FtpServer,
                    FtpUsername = x.FtpUsername,
                    Protocol =x.Protocol,
                    LocalFolder =x.LocalFolder,
                    GetFileInfo = x.GetFileInfo,
                    Height = x.Height,
                    Width = x.Width,
                    IsDownloaded = x.IsDownloaded,
                    LastModifiedOnUtc = x.LastModifiedOnUtc,
                };
            }).Cast<IForwardAndStoreFile>();
        }

        /// <summary>
        /// Reverse mapping back to the shared model. IsDownloaded is not among the copied fields,
        /// so after this conversion it has whatever value the shared model gives it by default.
        /// </summary>
        internal static IEnumerable<ForwardAndStoreFile> ConvertFrom(IEnumerable<IForwardAndStoreFile> files)
        {
            return files.Select((x) =>
            {
                return new ForwardAndStoreFile
                {
                    FileID = x.FileID,
                    FtpServer = x.FtpServer,
                    FtpUsername = x.FtpUsername,
                    FtpPassword = x.FtpPassword,
                    FtpDirectory = x.FtpDirectory,
                    Protocol  = x.Protocol,
                    LocalFolder = x.LocalFolder,
                    Checksum = x.Checksum,
                    FileName = x.FileName,
                    LastModifiedOnUtc = x.LastModifiedOnUtc,
                    GetFileInfo = x.GetFileInfo,
                    DurationInMs = x.DurationInMs,
                    Height = x.Height,
                    Width = x.Width,
                };
            });
        }


        /// <summary>
        /// Flattens each playlist design's ExternalAdditionalFiles settings into the shorter
        /// property names of the shared Design. For example,
        /// ExternalAdditionalFilesRefreshRateInMin becomes RefreshRateInMin.
        /// </summary>
        internal static IEnumerable<Design> ConvertFrom(IEnumerable<IDesign> designs)
        {

            return designs.Select((x) =>
            {
                return new Design
                {   
                    DesignID =x.DesignID,
                    FtpServer = x.ExternalAdditionalFilesFTPServer,
                    FtpDirectory = x.ExternalAdditionalFilesFTPDirectory,
                    FtpUsername =x.ExternalAdditionalFilesFTPUsername,
                    FtpPassword = x.ExternalAdditionalFilesFTPPassword,
                    Protocol  = x.ExternalAdditionalFilesProtocol,
                    PlayExternalFileAsDesign = x.PlayExternalFileAsDesign,
                    EnableExternalAdditionalFiles = x.EnableExternalAdditionalFiles,
                    ExpirationDelayInMin = x.ExternalAdditionalFilesExpirationDelayInMin,
                    FilesNamePattern = x.ExternalAdditionalFileAsDesignNamePattern,
                    LocalFolderName = x.ExternalAdditionalFilesFolderName,
                    RefreshRateInMin = x.ExternalAdditionalFilesRefreshRateInMin
                };
            });

        }

        /// <summary>
        /// Maps programmatic designs, copying FileUrn and MediaUrl as they are.
        /// </summary>
        internal static IEnumerable<ProgrammaticDesign> ConvertFrom(IEnumerable<IProgrammaticDesign> designs)
        {
            return designs.Select((x) =>
            {

                // Extensions is built only when the source has forward-and-store attributes. If
                // either Extensions or its attributes is null, the result has null Extensions
                // instead of an empty object.
                var design = new ProgrammaticDesign
                {
                    FileUrn = x.FileUrn,
                    MediaUrl = x.MediaUrl,
                    Extensions = x.Extensions?.ForwardAndStoreAttributes != null ? new ProgrammaticDesignExtensions
                    {
                        ForwardAndStoreAttributes = new ForwardAndStoreAttribute
                        { 
                             FtpFolder = x.Extensions.ForwardAndStoreAttributes?.FtpFolder,
                             FtpPassword = x.Extensions.ForwardAndStoreAttributes?.FtpPassword,
                             FtpServerUrl = x.Extensions.ForwardAndStoreAttributes?.FtpServerUrl,
                             FtpUsername = x.Extensions.ForwardAndStoreAttributes?.FtpUsername,
                             LocalFolder = x.Extensions.ForwardAndStoreAttributes?.LocalFolder
                        }
                    } : null
                };
                return design;
            });
        }


    }
}
