using Ionic.Zip;
using System.Collections.Generic;

namespace TorroRen.Library {
  public interface IZipReader {
    ZipFile readZip(string path);
    ICollection<ZipEntry> getEntries(ZipFile zipFile);
    string extractZipEntry(string basePath, ZipEntry entry);
  }
}
