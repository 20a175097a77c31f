/*
 * Two modes numbered from one, so the default zero matches neither.
 */
namespace TorroRen.Network {
  public enum CommunicationMode {
    HTTP = 1,
    TCP = 2,
  }
}
