/*
 * Directory operations reached through Provider.Directory, which Provider creates from
 * IProvider.DirectoryProvider; paths are strings except for Move, which takes Uris.
 */
using System;
using System.Collections.Generic;

namespace Elnero.Playback.Client.Shared.IO {
    public interface IDirectory {
        bool Exists(string directory);
        void Create(string directory);
        void Move(Uri from, Uri to);
        void Delete(string directory);
        void Delete(string directory, bool recursive);
        IEnumerable<string> GetFiles(string directory);
        IEnumerable<string> GetDirectories(string directory);
    }
}
