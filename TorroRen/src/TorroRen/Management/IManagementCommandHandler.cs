/*
 * Handle takes a command and data, returns a bool and reports a status via out.
 */
namespace TorroRen.Management {
  public interface IManagementCommandHandler {
    bool Handle(string command, string[] data, out ManagementRequestStatus status);
  }
}
