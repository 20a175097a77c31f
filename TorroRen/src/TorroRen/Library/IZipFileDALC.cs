/*
 * Reads all stored zip contents, and saves or deletes those of one IZipFile.
 */
using System.Collections.Generic;

namespace TorroRen.Library {
  public interface IZipFileDALC {
    List<IDiskFile> ReadZipContentsFromDALC();
    void SaveZipContentsToDALC(IZipFile zipFile);
    void DeleteZipContentsFromDALC(IZipFile zipFile);
  }
}
