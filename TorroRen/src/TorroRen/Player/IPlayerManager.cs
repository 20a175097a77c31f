/*
 * Disposable player contract exposing its Guid, hardware key and MAC address, with initialise,
 * save, variable refresh and lookup by name.
 */
using System;
using System.Collections.Generic;

namespace TorroRen.Player {
  public interface IPlayerManager: IDisposable {
    Guid PlayerID { get; }
    string HardwareKey { get; }
    string PrimaryMACAddress { get; }

    void Initialise();

    void Save();

    void RefreshPlayerVariables(IEnumerable<IPlayerVariable> playerVariables);

    string GetPlayerVariableValue(string name);
  }
}
