/*
 * Puts the DotNetZip library behind IZipReader: it opens an archive from a path, lists its
 * entries, and writes one entry to a file under a base folder. Extraction checks the target path
 * first, and when an entry would land outside that folder it throws IOException before any file is
 * created.
 */
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.IO;

namespace TorroRen.Library
{
    public class IonicZipReader : IZipReader
    {
        public Ionic.Zip.ZipFile readZip(string path)
        {
            return Ionic.Zip.ZipFile.Read(path);
        }

        public ICollection<ZipEntry> getEntries(Ionic.Zip.ZipFile zipFile)
        {
            return zipFile.Entries;
        }

        public string extractZipEntry(string basePath, ZipEntry entry)
        {
            string outputFilepath = Path.Combine(basePath, entry.FileName);
            if (!IsInsideFolder(basePath, outputFilepath))
            {
                throw new IOException(string.Format("Zip entry '{0}' lies outside the extraction folder", entry.FileName));
            }
            // FileMode.Create overwrites any file already at that path.
            using (var memStreamExtract = new FileStream(outputFilepath, FileMode.Create))
            {
                entry.Extract(memStreamExtract);
            }
            return outputFilepath;
        }

        private static bool IsInsideFolder(string folder, string path)
        {
            // Both paths are made absolute and given exactly one trailing separator, so an entry
            // like "../x" is refused and a sibling such as C:\outside is not taken to be inside
            // C:\out.
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.Ordinal);
        }
    }
}
