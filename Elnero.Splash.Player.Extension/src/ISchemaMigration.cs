/*
 * A named migration: its ID plus commands keyed by schema version.
 */
using System.Collections.Generic;

namespace Elnero.Splash.Player.Extension {
  public interface ISchemaMigration {
    string ID { get; }
    SortedDictionary<int, string> Commands { get; }
  }
}
