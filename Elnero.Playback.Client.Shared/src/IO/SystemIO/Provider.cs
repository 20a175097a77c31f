/*
 * Supplies the System.IO-backed implementation types, whose names resolve to the classes in this
 * namespace. IO.Provider creates one instance of each, so each needs a public parameterless
 * constructor.
 */
using System;
using Elnero.Playback.Client.Shared.IO;

namespace Elnero.Playback.Client.Shared.IO.SystemIO {
    public class Provider : IProvider {
        public Type DirectoryProvider {
            get {
                return typeof(Directory);
            }
        }

        public Type FileProvider {
            get {
                return typeof(File);
            }
        }

        public Type SymbolicLinkProvider {
            get {
                return typeof(SymbolicLink);
            }
        }

        public Type EndPointProvider {
            get {
                return typeof(EndPoint);
            }
        }
    }
}
