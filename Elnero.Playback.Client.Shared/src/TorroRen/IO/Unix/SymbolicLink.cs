/*
 * Symbolic-link operations on Linux through Mono.Unix, each taking a file URI and working on its
 * LocalPath.
 */
using System;
using Elnero.Playback.Client.Shared.IO;
using Mono.Unix;

namespace TorroRen.IO.Unix {
    public class SymbolicLink : ISymbolicLink {
        public void Delete(Uri uri)
        {
            new UnixSymbolicLinkInfo(uri.LocalPath).Delete();
        }

        public bool Exists(Uri uri)
        {
            var link = new UnixSymbolicLinkInfo(uri.LocalPath);
            // IsSymbolicLink makes a regular file at the path count as absent.
            return link.Exists && link.IsSymbolicLink;
        }

        /// <summary>
        /// Creates the link "to" pointing at "from".
        /// </summary>
        public void Create(Uri from, Uri to)
        {
            new UnixFileInfo(from.LocalPath).CreateSymbolicLink(to.LocalPath);
        }

        /// <summary>
        /// True only when a link exists at symlinkFile and its contents resolve, by full name, to
        /// the same path as sourceFile; HasContents is checked before GetContents is called.
        /// </summary>
        public bool IsValid(Uri symlinkFile, Uri sourceFile)
        {
            var link = new UnixSymbolicLinkInfo(symlinkFile.LocalPath);
            return link.Exists && link.IsSymbolicLink && link.HasContents
                && link.GetContents().FullName == new UnixFileInfo(sourceFile.LocalPath).FullName;
        }
    }
}
