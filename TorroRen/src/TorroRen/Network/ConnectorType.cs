/*
 * Two connector kinds numbered from one; the default zero is neither.
 */
namespace TorroRen.Network {
  public enum ConnectorType {
    Player = 1,
    CloudExtender = 2,
  }
}
