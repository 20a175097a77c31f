/*
 * Zip archive identified by Guid and URN, listing its contents, checking for missing ones and
 * unzipping into a directory.
 */
using System;
using System.Collections.Generic;

namespace TorroRen.Library {
  public interface IZipFile {
    Guid ZipID { get; }
    string URN { get; }
    List<IDiskFile> ZipFileContent { get; }
    bool AreZipContentsMissingFromDisk();
    List<string> Unzip(string extractionDirectory);
  }
}
