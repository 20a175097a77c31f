/*
 * Names the types Provider instantiates and casts to IDirectory, IFile, ISymbolicLink and
 * IEndPoint.
 */
using System;

namespace Elnero.Playback.Client.Shared.IO {
    public interface IProvider {
        Type DirectoryProvider { get; }
        Type FileProvider { get; }
        Type SymbolicLinkProvider { get; }
        Type EndPointProvider { get; }
    }
}
