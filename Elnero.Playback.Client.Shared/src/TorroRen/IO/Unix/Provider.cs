using System;
using Elnero.Playback.Client.Shared.IO;

namespace TorroRen.IO.Unix {
    /// <summary>
    /// The IO plug-in for Linux, registered at /TorroRen/Platform/IOProvider.
    /// </summary>
    public class Provider : IProvider {
        public Type DirectoryProvider { get { return typeof(Directory); } }

        public Type FileProvider { get { return typeof(File); } }

        public Type SymbolicLinkProvider { get { return typeof(SymbolicLink); } }

        public Type EndPointProvider { get { return typeof(EndPoint); } }
    }
}
