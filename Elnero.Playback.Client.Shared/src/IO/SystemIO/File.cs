/*
 * File operations on URIs mapped onto System.IO, always through the URI's LocalPath. IO.Provider
 * creates one instance, and the IO.File facade forwards to it.
 */
using System;
using System.IO;
using Elnero.Playback.Client.Shared.IO;
using SIO = System.IO;

namespace Elnero.Playback.Client.Shared.IO.SystemIO {
    public class File : IFile {
        public void Delete(Uri uri)
        {
            SIO.File.Delete(uri.LocalPath);
        }

        public bool Exists(Uri uri)
        {
            return SIO.File.Exists(uri.LocalPath);
        }

        public void Move(Uri from, Uri to)
        {
            SIO.File.Move(from.LocalPath, to.LocalPath);
        }

        public void CreateSymbolicLink(Uri from, Uri to)
        {
            throw new NotImplementedException();
        }

        public bool IsSymbolicLinkValid(Uri uri, Uri sourceFile)
        {
            throw new NotImplementedException();
        }

        public void Copy(Uri from, Uri to, bool overwrite)
        {
            SIO.File.Copy(from.LocalPath, to.LocalPath, overwrite);
        }

        public long GetSize(Uri uri)
        {
            try {
                // Any failure is reported as -1, including a missing file, which makes
                // FileInfo.Length throw. Callers must check for it.
                return new FileInfo(uri.LocalPath).Length;
            } catch {
                return -1;
            }
        }

        public DateTime GetModifiedTime(Uri uri)
        {
            // A missing file does not throw here. Instead, FileInfo reports a fixed placeholder
            // time, in local time like real results.
            return new FileInfo(uri.LocalPath).LastWriteTime;
        }

        public Stream OpenRead(Uri uri)
        {
            return SIO.File.OpenRead(uri.LocalPath);
        }

        public Stream OpenWrite(Uri uri, bool overwrite)
        {
            // Without overwrite, File.OpenWrite keeps the existing content and writes over it from
            // the start, so old bytes past the new end remain. With overwrite, FileMode.Create
            // truncates or creates the file, and the stream can also read.
            return !overwrite
                ? SIO.File.OpenWrite(uri.LocalPath)
                : SIO.File.Open(uri.LocalPath, SIO.FileMode.Create, SIO.FileAccess.ReadWrite);
        }

        public void SetPermissions(Uri uri, bool read, bool write, bool execute)
        {
            throw new NotImplementedException();
        }
    }
}
