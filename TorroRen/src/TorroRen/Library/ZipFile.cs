/*
 * Represents one zip package, known by a GUID and a URN relative to the media directory, and
 * tracks the files it unpacks to. Unzip extracts the archive into a folder named after the GUID
 * taken from the URN. It creates subfolders as entries need them and rejects any entry that would
 * escape that folder. Static helpers parse the GUID out of a package URN such as "{guid}.zip" or a
 * content URN such as "{guid}/index.html", and decide whether a content URN belongs to a package
 * URN. Reading goes through an IZipReader, DotNetZip by default, and disk checks go through the
 * injected IFile and IDirectory.
 */
using Elnero.Playback.Client.Shared.IO;
using Elnero.Playback.Client.Shared.Logging;
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ZipFile = TorroRen.Library.ZipFile;

namespace TorroRen.Library
{
    public class ZipFile : IZipFile
    {
        private readonly IDirectory _directoryManager;
        private readonly IFile _fileManager;
        private readonly IZipReader _zipReader;
        private static readonly ILogger _logger = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        public static readonly string ZipEntryPointFile = "index.html";
        /// <summary>
        /// Matched case-insensitively as URN suffixes, so "a.ZIP" counts.
        /// </summary>
        public static readonly string[] AcceptedZipFileExtensions = { ".zip", ".x-html-package" };

        public Guid ZipID { get; private set; }

        public string URN { get; private set; }

        /// <summary>
        /// Content URNs are relative to the media directory, which is how
        /// AreZipContentsMissingFromDisk resolves them. The list starts empty unless the copy
        /// constructor fills it.
        /// </summary>
        public List<IDiskFile> ZipFileContent { get; private set; }

        /// <summary>
        /// Supplies an IonicZipReader; the five-argument form lets a different reader be passed in.
        /// </summary>
        public ZipFile(Guid id, string urn, IFile fileManager, IDirectory directoryManager) : 
            this(id, urn, fileManager, directoryManager, new IonicZipReader())
        {
        }

        public ZipFile(Guid id, string urn, IFile fileManager, IDirectory directoryManager, IZipReader zipReader)
        {
            ZipID = id;
            URN = urn;
            _fileManager = fileManager;
            _directoryManager = directoryManager;
            _zipReader = zipReader;
            ZipFileContent = new List<IDiskFile>();
        }

        /// <summary>
        /// Takes the ID and URN from the source, uses the shared Provider file and directory
        /// managers, and builds a new DiskFile for each content entry, so later changes to either
        /// list leave the other alone.
        /// </summary>
        public ZipFile(IZipFile zipFileToCopy):
            this(zipFileToCopy.ZipID, zipFileToCopy.URN, Elnero.Playback.Client.Shared.IO.Provider.File, Elnero.Playback.Client.Shared.IO.Provider.Directory)
        {
            zipFileToCopy.ZipFileContent.ForEach(
                zipContent =>
                this.ZipFileContent.Add(new DiskFile()
                {
                    URN = zipContent.URN,
                    Checksum = zipContent.Checksum,
                }));
        }

        /// <summary>
        /// Returns true at the first entry not found under the media directory; an empty content
        /// list gives false.
        /// </summary>
        public bool AreZipContentsMissingFromDisk()
        {
            foreach (var zipContent in ZipFileContent)
            {
                if (!_fileManager.Exists(new Uri(Path.Combine(Environment.Paths.MediaDirectory, zipContent.URN))))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unzips the zip file found at the internal URN path.
        /// 
        /// It will create a zipguid directory inside of the passed in extractionDir directory
        /// and unzip the files to there.
        /// </summary>
        public List<string> Unzip(string extractionDir)
        {
            var filesExtracted = new List<string>();

            // If the archive is not found at the media directory plus URN, an empty list comes
            // back and nothing is created.
            if (!DoesZipFileExist())
            {
                return filesExtracted;
            }

            // With extractionDir "/media" and URN "{guid}.zip" this gives "/media/{guid}", and
            // backslashes become forward slashes. A file name that is not a GUID falls back to
            // Guid.Empty, so every such archive extracts into the same folder.
            var zipExtractionDir = Path.Combine(extractionDir, GetZipFileGuidAsString(URN)).Replace("\\", "/");
            // The existence check above looks under the media directory but the archive is opened
            // under extractionDir, so both must name the same place for extraction to happen.
            var zipFilePath = Path.Combine(extractionDir, URN).Replace("\\", "/");
            _logger.DebugFormat("Unzipping {0}", URN);

            // Any failure, including an entry outside the target folder, is logged at debug level
            // and ends extraction. Files already written stay on disk and stay in the returned
            // list.
            try
            {
                extractZipFiles(zipFilePath, filesExtracted, zipExtractionDir);
            }
            catch (Exception e)
            {
                _logger.DebugFormat("Unable to unzip '{0}' with error: {1}", URN, e.Message);
            }

            return filesExtracted;
        }

        /// <summary>
        /// Creates the target folder, then walks the entries in archive order, making each entry's
        /// parent folders before extracting it. The archive is disposed at the end, even on error.
        /// </summary>
        private void extractZipFiles(string zipPath, List<string> extractedFiles, string directory)
        {
            _directoryManager.Create(directory);

            using (var zipFile = _zipReader.readZip(zipPath))
            {
                foreach (var entry in _zipReader.getEntries(zipFile))
                {
                    CreateMissingDirectories(directory, entry);
                    CreateFile(extractedFiles, directory, entry);
                }
            }
        }

        /// <summary>
        /// Directory entries produce no file and are not listed. Their folders come from
        /// CreateMissingDirectories, since "css/" yields the directory name "css".
        /// </summary>
        private void CreateFile(List<string> extractedFiles, string directory, ZipEntry entry)
        {
            if (entry.IsDirectory)
            {
                return;
            }
            extractedFiles.Add(_zipReader.extractZipEntry(directory, entry));
        }

        /// <summary>
        /// Entry "css/site.css" yields "css", which is created under the target folder if absent. A
        /// top-level entry such as "index.html" yields an empty name and needs nothing.
        /// </summary>
        private void CreateMissingDirectories(string directory, ZipEntry entry)
        {
            var fileName = Path.GetDirectoryName(entry.FileName);
            if (string.IsNullOrEmpty(fileName))
            {
                return;
            }

            var filePath = Path.Combine(directory, fileName);
            if (!IsInsideFolder(directory, filePath))
            {
                throw new IOException(string.Format("Zip entry '{0}' lies outside the extraction folder", entry.FileName));
            }
            if (!_directoryManager.Exists(filePath))
            {
                _directoryManager.Create(filePath);
            }
        }

        /// <summary>
        /// Same test as in IonicZipReader: both paths are made absolute with one trailing
        /// separator, so "../x" is refused and a sibling folder that shares the prefix is not
        /// mistaken for a child.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.Ordinal);
        }

        private bool DoesZipFileExist()
        {
            return _fileManager.Exists(new Uri(Path.Combine(Environment.Paths.MediaDirectory, URN)));
        }

        /// <summary>
        /// For "{guid}/css/a.css" the GUID is the text before the first slash; for "{guid}.zip" it
        /// is the file name without its extension. The raw text is returned as found, not
        /// normalized. Text the Guid constructor rejects gives Guid.Empty as a string instead of
        /// throwing.
        /// </summary>
        public static string GetZipFileGuidAsString(string urn)
        {
            // Parse the guid out of the zipcontent URN or the zipfileURN
            var guid = (urn.Contains("/")) ? GetGuidStringFromZipContentURN(urn) : GetGuidStringFromZipFileURN(urn);

            try
            {
                new Guid(guid);
            }
            catch
            {
                return Guid.Empty.ToString();
            }
            return guid;
        }

        /// <summary>
        /// Cannot fail on a bad name, since the string is already checked; an unparseable name
        /// gives Guid.Empty.
        /// </summary>
        public static Guid GetZipFileGuidFromURN(string urn)
        {
            var guid = new Guid(GetZipFileGuidAsString(urn));
            return guid;
        }

        /// <summary>
        /// A suffix test that ignores case: "a.X-HTML-PACKAGE" matches, "a.zip.bak" does not.
        /// </summary>
        public static bool IsAZipFileURN(string urn)
        {
            return AcceptedZipFileExtensions.Any(fileExtension => urn.EndsWith(fileExtension, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A content URN with no slash throws ArgumentException. Otherwise the file URN must end in
        /// an accepted extension, contain the content's GUID text ignoring case, and have no slash.
        /// For example, "{g}.zip" with "{g}/index.html" gives true, but "sub/{g}.zip" gives false.
        /// </summary>
        public static bool DoesZipContentBelongToZipFile(string fileURN, string zipContentURN)
        {
            if (zipContentURN.IndexOf('/') == -1)
            {
                throw new ArgumentException("The passed in Zip Content URN is not a valid URN representing a Zip Content");
            }

            if (!IsAZipFileURN(fileURN))
            {
                return false;
            }

            return fileURN.IndexOf(GetZipFileGuidAsString(zipContentURN), StringComparison.OrdinalIgnoreCase) >= 0 &&
                   AcceptedZipFileExtensions.Any(zipExtension => fileURN.IndexOf(zipExtension, StringComparison.OrdinalIgnoreCase) >= 0) &&
                   !fileURN.Contains('/');
        }

        private static string GetGuidStringFromZipFileURN(string urn)
        {
            return Path.GetFileNameWithoutExtension(urn);
        }

        private static string GetGuidStringFromZipContentURN(string urn)
        {
            return urn.Substring(0, urn.IndexOf("/", StringComparison.Ordinal));
        }
    }
}
