/*
 * Symbolic link operations by Uri; Provider keeps its instance internal, as Provider.SymbolicLink.
 */
using System;

namespace Elnero.Playback.Client.Shared.IO {
    public interface ISymbolicLink {
        void Delete(Uri uri);
        bool Exists(Uri uri);
        void Create(Uri from, Uri to);
        bool IsValid(Uri symlinkFile, Uri sourceFile);
    }
}
