/*
 * Linux file type that replaces the shared file class's symbolic-link and permission operations
 * with Mono.Unix versions, handing all link work to a private SymbolicLink instance.
 */
using System;
using Elnero.Playback.Client.Shared.IO;
using Mono.Unix;

namespace TorroRen.IO.Unix {
    public class File : Elnero.Playback.Client.Shared.IO.SystemIO.File, IFile {
        private readonly SymbolicLink symbolicLink = new SymbolicLink();

        /// <summary>
        /// `new` hides the base member, so a call made through a variable typed as the base class
        /// still runs the base version, not this one.
        /// </summary>
        public new void CreateSymbolicLink(Uri from, Uri to)
        {
            symbolicLink.Create(from, to);
        }

        public new bool IsSymbolicLinkValid(Uri uri, Uri sourceFile)
        {
            return symbolicLink.IsValid(uri, sourceFile);
        }

        /// <summary>
        /// Sets the same permissions for owner, group and others.
        /// </summary>
        public new void SetPermissions(Uri uri, bool read, bool write, bool execute)
        {
            // Starts from no bits, so passing false for all three leaves the file with no
            // permissions at all; read and execute alone give r-xr-xr-x.
            var permissions = (FileAccessPermissions) 0;
            if (read) {
                permissions |= FileAccessPermissions.UserRead | FileAccessPermissions.GroupRead | FileAccessPermissions.OtherRead;
            }
            if (write) {
                permissions |= FileAccessPermissions.UserWrite | FileAccessPermissions.GroupWrite | FileAccessPermissions.OtherWrite;
            }
            if (execute) {
                permissions |= FileAccessPermissions.UserExecute | FileAccessPermissions.GroupExecute | FileAccessPermissions.OtherExecute;
            }

            // The assignment replaces the file's existing read, write and execute bits rather than
            // adding to them.
            new UnixFileInfo(uri.LocalPath).FileAccessPermissions = permissions;
        }
    }
}
