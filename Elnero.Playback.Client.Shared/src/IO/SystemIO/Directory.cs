/*
 * Directory operations mapped directly onto System.IO.Directory. Methods taking a Uri use its
 * LocalPath, so only file URIs make sense. Create also makes missing parent folders and does
 * nothing if the folder exists. GetFiles and GetDirectories return full paths for the top level
 * only.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Elnero.Playback.Client.Shared.IO;
using SIO = System.IO;

namespace Elnero.Playback.Client.Shared.IO.SystemIO {
    public class Directory : IDirectory {
        public bool Exists(string directory)
        {
            return SIO.Directory.Exists(directory);
        }

        public void Create(string directory)
        {
            SIO.Directory.CreateDirectory(directory);
        }

        public void Move(Uri from, Uri to)
        {
            SIO.Directory.Move(from.LocalPath, to.LocalPath);
        }

        /// <summary>
        /// Non-recursive, so a directory that still holds entries throws IOException.
        /// </summary>
        public void Delete(string directory)
        {
            SIO.Directory.Delete(directory, false);
        }

        public void Delete(string directory, bool recursive)
        {
            SIO.Directory.Delete(directory, recursive);
        }

        public IEnumerable<string> GetFiles(string directory)
        {
            return SIO.Directory.GetFiles(directory);
        }

        public IEnumerable<string> GetDirectories(string directory)
        {
            return SIO.Directory.GetDirectories(directory);
        }
    }
}
