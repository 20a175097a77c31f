/*
 * Reads and writes configuration values by section and key through a ConfigurationManager that
 * Initialise creates, so Initialise must run before any getter or SetValue. The int and generic
 * getters fetch the string value and convert it with the invariant culture. The two static methods
 * read and reset a manual-update flag row in CoreMetadata, each on its own dalc.
 */
using System;
using System.Globalization;
using TorroRen.ServiceStack;

namespace TorroRen.Configuration {
	/// <summary>
	/// Gives every part of the player its configuration values by section name and key.
	/// </summary>
	public class ConfigurationService : IConfigurationService, IInitialiseService, IRequiredService, IDisposable {
		private IConfigurationManager _configurationManager;

		string IService.ServiceName {
			get { return "TorroRen.Configuration.ConfigurationService"; }
		}

		void IInitialiseService.Initialise() {
			_configurationManager = new ConfigurationManager();
			_configurationManager.Initialise();
		}

		/// <summary>
		/// Null when the key is not set.
		/// </summary>
		public string GetValue(string name, string key) {
			return _configurationManager.GetValue(name, key);
		}

		public string GetValue(string name, string key, string @default) {
			return _configurationManager.GetValue(name, key, @default);
		}

		public int GetIntValue(string name, string key, int @default) {
			// The default is passed as an invariant string so that it parses back to itself when
			// returned. A stored value that is not an integer makes Convert.ToInt32 throw
			// FormatException.
			return Convert.ToInt32(GetValue(name, key, @default.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
		}

		public T GetValue<T>(string name, string key) {
			return GetValue(name, key, default(T));
		}

		public T GetValue<T>(string name, string key, T @default) {
			var value = GetValue(name, key);
			// Only a null string selects the default. An empty string still goes to
			// Convert.ChangeType, which throws for value types such as int.
			return value == null ? @default : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
		}

		public void SetValue(string name, string key, string value) {
			_configurationManager.SetValue(name, key, value);
		}

		/// <summary>
		/// True once CoreConfiguration has been updated by hand (the CoreConfigurationUpdateTracker trigger).
		/// </summary>
		public static bool WasThereAManualUpdatePerformed() {
			using (var dalc = ServiceManager.DatabaseService.CreateDalc()) {
				// Any result other than exactly "true" reads as false.
				return dalc.Query<string>("select Value from CoreMetadata where Property = 'CoreConfiguration.WasThereAManualUpdatePerformed'") == "true";
			}
		}

		public static void ResetCoreConfigurationManualUpdateFlag() {
			using (var dalc = ServiceManager.DatabaseService.CreateDalc()) {
				dalc.Execute("update CoreMetadata set Value = 'false' where Property = 'CoreConfiguration.WasThereAManualUpdatePerformed'");
			}
		}

		public void Dispose() {
			_configurationManager?.Dispose();
		}
	}
}
