/*
 * Three exit outcomes pinned to the integer codes 0, 1 and 2.
 */
namespace TorroRen.Bootstrapper {
  public enum ExitStatus {
    Success = 0,
    Failure = 1,
    Restart = 2,
  }
}
