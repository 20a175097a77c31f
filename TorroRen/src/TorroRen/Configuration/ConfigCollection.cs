using System.Collections.Generic;

namespace TorroRen.Configuration {
  /// <summary>
  /// The configs of an IConfigSource.
  /// </summary>
  internal class ConfigCollection : List<IConfig> {
  }
}
