/*
 * Static entry point for symbolic link operations. Each call forwards to Provider.SymbolicLink,
 * the instance chosen when Provider is first used.
 */
using System;

namespace Elnero.Playback.Client.Shared.IO {
    public class SymbolicLink {
        public static void Delete(Uri uri)
        {
            Provider.SymbolicLink.Delete(uri);
        }

        public static bool Exists(Uri uri)
        {
            return Provider.SymbolicLink.Exists(uri);
        }

        public static void Create(Uri from, Uri to)
        {
            Provider.SymbolicLink.Create(from, to);
        }

        public static bool IsValid(Uri symlinkFile, Uri sourceFile)
        {
            return Provider.SymbolicLink.IsValid(symlinkFile, sourceFile);
        }
    }
}
