/*
 * Returns the primary MAC address, primary IP address and hardware key as strings.
 */
namespace TorroRen.NetworkInfo {
  public interface INetworkInfoManager {
    string GetPrimaryMacAddress();
    string GetPrimaryIPAddress();

    string GetHardwareKey();
  }
}
