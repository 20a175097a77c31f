/*
 * Minimal read-only pair of URN and checksum, inherited by the file interfaces.
 */
namespace TorroRen.Library {
  public interface IChecksumVerifiable {
    string URN { get; }
    string Checksum { get; }
  }
}
