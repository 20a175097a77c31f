/*
 * Static entry point for directory operations. Every call forwards to Provider.Directory, the
 * implementation chosen when Provider is first touched. Path handling and exceptions therefore
 * come from whichever provider was loaded; with the SystemIO provider these map straight onto
 * System.IO.Directory.
 */
using System;
using System.Collections.Generic;

namespace Elnero.Playback.Client.Shared.IO {
    public static class Directory {
        public static bool Exists(string directory)
        {
            return Provider.Directory.Exists(directory);
        }

        public static void Create(string directory)
        {
            Provider.Directory.Create(directory);
        }

        public static void Move(Uri from, Uri to)
        {
            Provider.Directory.Move(from, to);
        }

        public static void Delete(string directory)
        {
            Provider.Directory.Delete(directory);
        }

        public static void Delete(string directory, bool recursive)
        {
            Provider.Directory.Delete(directory, recursive);
        }

        public static IEnumerable<string> GetFiles(string directory)
        {
            return Provider.Directory.GetFiles(directory);
        }

        public static IEnumerable<string> GetDirectories(string directory)
        {
            return Provider.Directory.GetDirectories(directory);
        }
    }
}
