/*
 * Four media kinds with explicit values zero through three.
 */
namespace TorroRen.Library {
  public enum MediaType {
    Image = 0,
    Video = 1,
    Flash = 2,
    Html = 3,
  }
}
