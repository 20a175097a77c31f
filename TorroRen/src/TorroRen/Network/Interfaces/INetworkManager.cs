/*
 * Exposes the last check-in time in UTC; it is nullable, so it may be unknown.
 */
using System;
using System.Net.Sockets;

namespace TorroRen.Network.Interfaces {
  public interface INetworkManager {
    DateTime? GetLastCheckInUtcTime();
  }
}
