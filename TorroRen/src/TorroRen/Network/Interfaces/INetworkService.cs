/*
 * Sends an Agatha Request and returns its Response, and reports the check-in interval and the
 * cloud extender flag.
 */
using Agatha.Common;
using System;

namespace TorroRen.Network.Interfaces {
  public interface INetworkService {
    TimeSpan CurrentCheckInInterval { get; }
    bool IsBehindCloudExtender { get; }
    Response SendRequest(Request request);
  }
}
