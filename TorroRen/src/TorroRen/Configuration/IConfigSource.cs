/*
 * Holds a ConfigCollection of sections and can add, merge, save and reload them.
 */
namespace TorroRen.Configuration {
  internal interface IConfigSource {
    ConfigCollection Configs { get; }

    void Merge(IConfigSource source);
    void Save();
    void Reload();

    IConfig AddConfig(string name);
  }
}
