/*
 * Static entry point for file operations on URIs, each forwarding to Provider.File. Results depend
 * on the loaded provider. With the SystemIO provider, GetSize returns -1 instead of throwing, and
 * OpenWrite without overwrite keeps existing bytes past what is written.
 */
using System;
using System.IO;

namespace Elnero.Playback.Client.Shared.IO {
    public static class File {
        public static void Delete(Uri uri)
        {
            Provider.File.Delete(uri);
        }

        public static bool Exists(Uri uri)
        {
            return Provider.File.Exists(uri);
        }

        public static void Move(Uri from, Uri to)
        {
            Provider.File.Move(from, to);
        }

        public static void Copy(Uri from, Uri to, bool overwrite)
        {
            Provider.File.Copy(from, to, overwrite);
        }

        public static long GetSize(Uri uri)
        {
            return Provider.File.GetSize(uri);
        }

        public static DateTime GetModifiedTime(Uri uri)
        {
            return Provider.File.GetModifiedTime(uri);
        }

        public static Stream OpenRead(Uri uri)
        {
            return Provider.File.OpenRead(uri);
        }

        /// <summary>
        /// The returned stream belongs to the caller, who must dispose it.
        /// </summary>
        public static Stream OpenWrite(Uri uri, bool overwrite)
        {
            return Provider.File.OpenWrite(uri, overwrite);
        }

        public static void SetPermissions(Uri uri, bool read, bool write, bool execute)
        {
            Provider.File.SetPermissions(uri, read, write, execute);
        }
    }
}
