/*
 * Wraps Ionic.Zip to open an archive, list its entries and extract one entry.
 */
using Ionic.Zip;
using System.Collections.Generic;

namespace TorroRen.Library {
  public interface IZipReader {
    Ionic.Zip.ZipFile readZip(string path);
    ICollection<ZipEntry> getEntries(Ionic.Zip.ZipFile zipFile);
    string extractZipEntry(string basePath, ZipEntry entry);
  }
}
