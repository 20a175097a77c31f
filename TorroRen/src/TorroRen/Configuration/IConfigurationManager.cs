/*
 * Disposable contract that initialises settings, reads and writes string values addressed by a
 * name and key pair, and imports default or custom configuration.
 */
using System;

namespace TorroRen.Configuration {
	public interface IConfigurationManager: IDisposable {
		void Initialise();

    string GetValue(string name, string key);
    string GetValue(string name, string key, string @default);
    void SetValue(string name, string key, string value);

    void ImportDefaultConfiguration();
    /// <summary>
    /// These overloads add an updateIfExisting flag.
    /// </summary>
    void ImportDefaultConfiguration(bool updateIfExisting);
    void ImportCustomConfiguration();
    void ImportCustomConfiguration(bool updateIfExisting);
	}
}
