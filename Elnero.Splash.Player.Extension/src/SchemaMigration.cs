/*
 * Plain ISchemaMigration with a fixed ID; callers fill Commands, whose keys are the schema
 * versions that SchemaMigrator steps through.
 */
using System.Collections.Generic;

namespace Elnero.Splash.Player.Extension {
  public class SchemaMigration : ISchemaMigration {
    public string ID { get; private set; }
    public SortedDictionary<int, string> Commands {
      get { return commands; }
    }
    private SortedDictionary<int, string> commands = new SortedDictionary<int, string>();

    public SchemaMigration(string id) {
      ID = id;
    }
  }
}
