/*
 * Builds a System.Net.EndPoint from a file path; reached through Provider.EndPoint.
 */
namespace Elnero.Playback.Client.Shared.IO {
    public interface IEndPoint {
        System.Net.EndPoint Create(string filePath);
    }
}
