/*
 * File operations addressed by Uri, reached through Provider.File, which Provider creates from
 * IProvider.FileProvider. Copy and OpenWrite take an overwrite flag, and SetPermissions sets read,
 * write and execute in one call.
 */
using System;
using System.IO;

namespace Elnero.Playback.Client.Shared.IO {
    public interface IFile {
        void Delete(Uri uri);
        bool Exists(Uri uri);
        void Move(Uri from, Uri to);
        void CreateSymbolicLink(Uri from, Uri to);
        bool IsSymbolicLinkValid(Uri uri, Uri sourceFile);
        void Copy(Uri from, Uri to, bool overwrite);
        long GetSize(Uri uri);
        DateTime GetModifiedTime(Uri uri);
        Stream OpenRead(Uri uri);
        Stream OpenWrite(Uri uri, bool overwrite);
        void SetPermissions(Uri uri, bool read, bool write, bool execute);
    }
}
