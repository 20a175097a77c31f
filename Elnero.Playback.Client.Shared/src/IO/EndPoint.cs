/*
 * Forwards endpoint creation from a file path to the loaded provider.
 */
using System.IO;

namespace Elnero.Playback.Client.Shared.IO {
    public static class EndPoint {
        public static System.Net.EndPoint Create(string filePath)
        {
            return Provider.EndPoint.Create(filePath);
        }
    }
}
