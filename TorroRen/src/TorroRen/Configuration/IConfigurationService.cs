/*
 * Read-only settings lookup by name and key, giving string or int results.
 */
namespace TorroRen.Configuration {
	public interface IConfigurationService {
    string GetValue(string name, string key);
    string GetValue(string name, string key, string @default);
    int GetIntValue(string name, string key, int @default);
  }
}
