/*
 * Declares a named, key-based settings section that belongs to an IConfigSource, with typed
 * getters for string, int, long, bool, float and double values and with key removal.
 */
namespace TorroRen.Configuration {
  internal interface IConfig {
    IConfigSource ConfigSource { get; }

    string Name { get; set; }

    bool Contains(string key);

    /// <summary>
    /// Each getter comes in a pair: one takes only the key, and the other also takes a default of
    /// the same type.
    /// </summary>
    string Get(string key);
    string Get(string key, string defaultValue);

    string GetString(string key);
    string GetString(string key, string defaultValue);

    int GetInt(string key);
    int GetInt(string key, int defaultValue);

    long GetLong(string key);
    long GetLong(string key, long defaultValue);

    bool GetBoolean(string key);
    bool GetBoolean(string key, bool defaultValue);

    float GetFloat(string key);
    float GetFloat(string key, float defaultValue);

    double GetDouble(string key);
    double GetDouble(string key, double defaultValue);

    string[] GetKeys();
    string[] GetValues();

    /// <summary>
    /// Set takes an object, so values of every type go through this one method.
    /// </summary>
    void Set(string key, object value);

    void Remove(string key);
  }
}
