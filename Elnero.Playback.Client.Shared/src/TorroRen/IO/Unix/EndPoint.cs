using Elnero.Playback.Client.Shared.IO;
using Mono.Unix;

namespace TorroRen.IO.Unix {
    /// <summary>
    /// A Unix domain socket end point, such as mpv's IPC socket.
    /// </summary>
    public class EndPoint : IEndPoint {
        public System.Net.EndPoint Create(string filePath)
        {
            return new UnixEndPoint(filePath);
        }
    }
}
