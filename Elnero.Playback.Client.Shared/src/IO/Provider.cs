/*
 * Picks the IO implementation once per process and exposes one instance each of directory, file,
 * symbolic link and endpoint handling. The static facades in this namespace all go through it.
 */
using System;
using Elnero.Playback.Client.Shared.Addins;

namespace Elnero.Playback.Client.Shared.IO {
    public static class Provider {
        private readonly static IProvider _provider;

        static Provider()
        {
            lock (typeof(Provider)) {
                if (_provider != null) {
                    return;
                }

                // The extension loader is given a lookup path, the built-in SystemIO provider type
                // and an ordered list of type names to choose from.
                _provider = ExtensionLoader.LoadOrderedExtension<IProvider>(
                    "/TorroRen/Platform/IOProvider",
                    typeof(SystemIO.Provider),
                    new string[] {
                        "TorroRen.IO.Unix.Provider",
                        "Elnero.Playback.Client.Shared.IO.SystemIO.Provider"
                    });

                // Each type is created with its public parameterless constructor. A type that does
                // not implement the expected interface fails the cast, which surfaces as
                // TypeInitializationException on every later use of Provider.
                Directory = (IDirectory) Activator.CreateInstance(_provider.DirectoryProvider);
                File = (IFile) Activator.CreateInstance(_provider.FileProvider);
                SymbolicLink = (ISymbolicLink) Activator.CreateInstance(_provider.SymbolicLinkProvider);
                EndPoint = (IEndPoint) Activator.CreateInstance(_provider.EndPointProvider);
            }
        }

        public static IDirectory Directory { get; }

        public static IFile File { get; }

        internal static ISymbolicLink SymbolicLink { get; }

        public static IEndPoint EndPoint { get; }
    }
}
