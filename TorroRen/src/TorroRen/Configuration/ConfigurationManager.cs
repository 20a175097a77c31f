using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using Elnero.Playback.Client.Shared.Extensions;
using Elnero.Playback.Client.Shared.Logging;
using Newtonsoft.Json;
using TorroRen.ServiceStack;

namespace TorroRen.Configuration {
	/// <summary>
	/// Keeps the configuration in CoreConfiguration, one row per section: Key is the section name and
	/// Value the JSON object of its keys and values. The default configuration shipped beside the
	/// program fills what is missing; the custom one in the etc directory overrides it.
	/// </summary>
	internal class ConfigurationManager : IConfigurationManager {
		private static readonly ILogger Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public const string DefaultConfigurationFileName = "DefaultConfiguration.json";
		public const string CustomConfigurationFileName = "CustomConfiguration.json";

		private readonly object _mutex = new object();

		public void Initialise() {
			ImportDefaultConfiguration();
			ImportCustomConfiguration();
		}

		public string GetValue(string name, string key) {
			return GetValue(name, key, null);
		}

		public string GetValue(string name, string key, string @default) {
			string value;
			return LoadSection(name).TryGetValue(key, out value) && value != null ? value : @default;
		}

		public void SetValue(string name, string key, string value) {
			lock (_mutex) {
				var section = LoadSection(name);
				section[key] = value;
				SaveSection(name, section);
			}
		}

		/// <summary>
		/// Adds the keys of the default configuration that are not set yet.
		/// </summary>
		public void ImportDefaultConfiguration() {
			ImportDefaultConfiguration(false);
		}

		public void ImportDefaultConfiguration(bool updateIfExisting) {
			Import(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, DefaultConfigurationFileName), updateIfExisting);
		}

		/// <summary>
		/// The values a user sets in etc/CustomConfiguration.json win over the stored ones.
		/// </summary>
		public void ImportCustomConfiguration() {
			ImportCustomConfiguration(true);
		}

		public void ImportCustomConfiguration(bool updateIfExisting) {
			Import(Path.Combine(Environment.Paths.EtcDirectory, CustomConfigurationFileName), updateIfExisting);
		}

		private void Import(string file, bool updateIfExisting) {
			if (!File.Exists(file)) {
				Logger.InfoFormat("No configuration to import at [{0}]", file);
				return;
			}

			var sections = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(file));

			lock (_mutex) {
				foreach (var imported in sections) {
					var section = LoadSection(imported.Key);
					var changed = false;

					foreach (var pair in imported.Value) {
						string current;
						var exists = section.TryGetValue(pair.Key, out current);
						if ((exists && !updateIfExisting) || (exists && current == pair.Value)) {
							continue;
						}

						section[pair.Key] = pair.Value;
						changed = true;
					}

					if (changed) {
						SaveSection(imported.Key, section);
					}
				}
			}

			Logger.InfoFormat("Imported configuration [{0}]", file);
		}

		private static Dictionary<string, string> LoadSection(string name) {
			using (var dalc = ServiceManager.DatabaseService.CreateDalc()) {
				var json = dalc.Query<string>("select Value from CoreConfiguration where Key = @Key",
					dalc.CreateInParameter("@Key", DbType.String, name).AsEnumerable());

				return string.IsNullOrEmpty(json)
					? new Dictionary<string, string>()
					: JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
			}
		}

		/// <summary>
		/// Written with insert or replace, so the CoreConfigurationUpdateTracker trigger, which marks
		/// manual updates, does not fire.
		/// </summary>
		private static void SaveSection(string name, Dictionary<string, string> section) {
			using (var dalc = ServiceManager.DatabaseService.CreateDalc()) {
				dalc.Execute("insert or replace into CoreConfiguration ( Key, Value ) values ( @Key, @Value )",
					new List<IDbDataParameter> {
						dalc.CreateInParameter("@Key", DbType.String, name),
						dalc.CreateInParameter("@Value", DbType.String, JsonConvert.SerializeObject(section))
					});
			}
		}

		public void Dispose() {
		}
	}
}
