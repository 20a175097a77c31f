/*
 * Keeps the player's identity (ID, hardware key, primary MAC) and its player variables in a local
 * database, loading both once in Initialise. When the identity table has no row, it recovers the
 * ID and key from a player_id text file under the etc directory. If that fails, it falls back to a
 * new GUID and a computed hardware key, then saves the row straight away. After every load the
 * current identity is written back to that same file in the bracketed format the readers parse.
 * Variables are cached in memory for lookup and are replaced wholesale, in both memory and the
 * table, by RefreshPlayerVariables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Elnero.Playback.Client.Shared.DataAccess;
using Elnero.Playback.Client.Shared.Extensions;
using Elnero.Playback.Client.Shared.IO;
using Elnero.Playback.Client.Shared.Logging;
using TorroRen.Environment;
using TorroRen.NetworkInfo;
using TorroRen.ServiceStack;

namespace TorroRen.Player
{
	internal class PlayerManager : IPlayerManager, IDisposable
	{
		/// <summary>
		/// Created from the database service in the constructor, used for every query and write,
		/// and released only by Dispose(true).
		/// </summary>
		private readonly BaseDalc _dalc;
		private readonly static ILogger _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Null until Load runs, so the IPlayerManager properties throw NullReferenceException if
		/// read before Initialise.
		/// </summary>
		private PlayerDataObject _playerDataObject;
		/// <summary>
		/// In-memory copy of the variables table that GetPlayerVariableValue searches; replaced
		/// entirely by RefreshPlayerVariables.
		/// </summary>
		private List<PlayerVariableDataObject> _playerVariables;
		private string _hardwareKey;
		private bool _disposed;

		public PlayerManager()
		{
			_dalc = (BaseDalc)ServiceManager.DatabaseService.CreateDalc();
		}

		Guid IPlayerManager.PlayerID
		{
			get { return _playerDataObject.PlayerID; }
		}

		string IPlayerManager.HardwareKey
		{
			get { return _playerDataObject.HardwareKey; }
		}

		string IPlayerManager.PrimaryMACAddress
		{
			get { return _playerDataObject.PrimaryMacAddress; }
		}

		/// <summary>
		/// Calculates the the player's hardware key.
		/// </summary>
		protected virtual string CalculateHardwareKey()
		{
			// The key is computed on the first call and cached, so NetworkInfoManager is asked at
			// most once per instance.
			if (_hardwareKey == null)
			{
				_hardwareKey = NetworkInfoManager.Instance.GetHardwareKey();
			}

			return _hardwareKey;
		}

		public void Initialise()
		{
			Load();

			if (_playerDataObject == null)
			{
				throw new NullReferenceException("playerDataObject should not be null");
			}
		}

		private void Load()
		{
			// Only the first row is used; with no rows FirstOrDefault yields null, and the branch
			// below builds a fresh identity.
			const string sql = "select PlayerID, HardwareKey, PrimaryMacAddress from CorePlayer limit 1";
			_playerDataObject = _dalc.Query(sql, PlayerDataObject.Read).FirstOrDefault();
			// SelectSql and the column cache used by Read are prepared by the nested class's
			// static constructor before this first use.
			_playerVariables = _dalc.Query(PlayerVariableDataObject.SelectSql, PlayerVariableDataObject.Read).ToList();

			if (_playerDataObject == null)
			{
				// The ID comes from the file or a new GUID, the key from the file or
				// CalculateHardwareKey, and the MAC always from the current network info.
				_playerDataObject = new PlayerDataObject
				{
					PlayerID = GetPlayerIDFromDumpIDInfo(),
					HardwareKey = GetHardwareKeyFromDumpIDInfo(),
					PrimaryMacAddress = NetworkInfoManager.Instance.GetPrimaryMacAddress()
				};
				// Persisting at once means the next Load finds the row and never consults the file
				// again.
				Save();
			}

			// Runs on every load, not only after a rebuild, so the file always reflects the stored
			// record.
			DumpIDInfo();
		}

		private Guid GetPlayerIDFromDumpIDInfo()
		{
			try
			{
				// This is the same path DumpIDInfo writes to, so this reads back its own dump
				// format.
				Uri fileUri = new Uri(System.IO.Path.Combine(Paths.EtcDirectory, "player_id"));
				if (File.Exists(fileUri))
				{
					using (System.IO.Stream input = File.OpenRead(fileUri))
					using (System.IO.StreamReader reader = new System.IO.StreamReader(input))
					{
						while (reader.Peek() >= 0)
						{
							string line = reader.ReadLine();
							if (!string.IsNullOrEmpty(line))
							{
								// Lowercasing lets the "PlayerID:" label written by DumpIDInfo
								// match "playerid:"; removing the label leaves padded spaces
								// around the bracketed value, and those are stripped before
								// parsing.
								line = line.ToLower();

								if (line.StartsWith("playerid:"))
								{
									// The first matching line wins; a malformed GUID throws, and
									// the catch below logs it and falls through to a new GUID.
									return new Guid(line.Replace("playerid:", "").Replace("[", "").Replace("]", "").Trim());
								}
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				_logger.Warn("Failed to read ID info", e);
			}

			// Reached when the file is absent, has no playerid line, or reading failed, so the
			// player gets a new random identity.
			return Guid.NewGuid();
		}

		private string GetHardwareKeyFromDumpIDInfo()
		{
			try
			{
				Uri fileUri = new Uri(System.IO.Path.Combine(Paths.EtcDirectory, "player_id"));
				if (File.Exists(fileUri))
				{
					using (System.IO.Stream input = File.OpenRead(fileUri))
					using (System.IO.StreamReader reader = new System.IO.StreamReader(input))
					{
						while (reader.Peek() >= 0)
						{
							string line = reader.ReadLine();
							if (!string.IsNullOrEmpty(line))
							{
								line = line.ToLower();

								if (line.StartsWith("hardwarekey:"))
								{
									// The key comes back lowercased whatever its case in the file,
									// and an empty value is returned as empty rather than falling
									// back.
									return line.Replace("hardwarekey:", "").Replace("[", "").Replace("]", "").Trim();
								}
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				_logger.Warn("Failed to read ID info", e);
			}

			// Unlike the ID path, the fallback is derived from the network info rather than
			// random.
			return CalculateHardwareKey();
		}

		private void DumpIDInfo()
		{
			try
			{
				using (System.IO.Stream output = File.OpenWrite(new Uri(System.IO.Path.Combine(Paths.EtcDirectory, "player_id")), true))
				using (System.IO.StreamWriter writer = new System.IO.StreamWriter(output))
				{
					// Only the PlayerID and HardwareKey labels are matched by the readers; the
					// Generated and Primary MAC lines are informational.
					writer.WriteLine("******************************************************");
					writer.WriteLine(string.Format("Generated:      [{0}]", DateTime.Now));
					// The identity properties are explicit interface members, hence the casts.
					writer.WriteLine(string.Format("PlayerID:       [{0}]", ((IPlayerManager)this).PlayerID));
					writer.WriteLine(string.Format("HardwareKey:    [{0}]", ((IPlayerManager)this).HardwareKey));
					writer.WriteLine(string.Format("Primary MAC:    [{0}]", ((IPlayerManager)this).PrimaryMACAddress));
					writer.WriteLine("******************************************************");
				}
			}
			catch (Exception e)
			{
				// A write failure is only logged, so Load still succeeds.
				_logger.Warn("Failed to dump ID info", e);
			}
		}

		public void Save()
		{
			// Used both for a newly built identity in Load and after each check-in response,
			// writing whatever the in-memory record holds.
			const string sql = @"insert or replace into CorePlayer ( PlayerID, HardwareKey, PrimaryMacAddress ) 
                           values ( @PlayerID, @HardwareKey, @PrimaryMacAddress )";

			// The single record is passed as a sequence, with the parameter factory and filler
			// defined in the nested class.
			_dalc.Update(sql, _playerDataObject.AsEnumerable(), PlayerDataObject.GenerateParameters, PlayerDataObject.FillParameters);
		}

		public void RefreshPlayerVariables(IEnumerable<IPlayerVariable> playerVariables)
		{
			// The in-memory list is replaced first, so lookups see the new values even if the
			// database writes below throw.
			_playerVariables = playerVariables.Select(x => new PlayerVariableDataObject
			{
				PlayerVariableID = x.PlayerVariableID,
				Name = x.Name,
				Value = x.Value

			}).ToList();

			// Clearing the table before inserting makes it hold exactly the supplied set;
			// variables absent from the new list are removed.
			_dalc.Execute("delete from CorePlayerVariables");

			_dalc.Update(@"insert or replace into CorePlayerVariables (
                                                    PlayerVariableID, Name, Value ) values (
                                                    @PlayerVariableID, @Name, @Value )", _playerVariables, 
					PlayerVariableDataObject.GenerateParameters, PlayerVariableDataObject.FillParameters);
		}

		public string GetPlayerVariableValue(string name)
		{
			// Matching is exact and case-sensitive, the first entry wins on duplicate names, and
			// unknown names return null.
			PlayerVariableDataObject variable = _playerVariables.FirstOrDefault(x => x.Name == name);
			return variable != null ? variable.Value : null;
		}

		/// <summary>
		/// The finalizer passes false, so the data-access object is not touched from the finalizer
		/// thread.
		/// </summary>
		~PlayerManager()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);

			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Repeat calls return early, so disposing twice releases the data-access object only once.
		/// </summary>
		public void Dispose(bool disposing)
		{
			if (_disposed)
			{
				return;
			}

			if (disposing)
			{
				if (_dalc != null)
					_dalc.Dispose();
			}

			_disposed = true;
		}

		private class PlayerDataObject : BaseDataObject
		{
			internal Guid PlayerID { get; set; }

			internal string HardwareKey { get; set; }

			internal string PrimaryMacAddress { get; set; }

			/// <summary>
			/// Columns are read by name, matching the select statement in Load.
			/// </summary>
			internal static readonly Func<IDataRecord, PlayerDataObject> Read = record => new PlayerDataObject()
			{
				PlayerID = record.GetValue<Guid>("PlayerID"),
				HardwareKey = record.GetValue<string>("HardwareKey"),
				PrimaryMacAddress = record.GetValue<string>("PrimaryMacAddress"),
			};

			/// <summary>
			/// Parameters are created without values; FillParameters locates each one by name and
			/// assigns the record's field.
			/// </summary>
			public static readonly Func<PlayerDataObject, IDalc, IEnumerable<IDbDataParameter>> GenerateParameters =
				(instance, dalc) => new List<IDbDataParameter>
                {
                    dalc.CreateInParameter("@PlayerID", DbType.Guid),
                    dalc.CreateInParameter("@HardwareKey", DbType.String),
                    dalc.CreateInParameter("@PrimaryMacAddress", DbType.String),
                };

			public static readonly Action<PlayerDataObject, IList<IDbDataParameter>> FillParameters =
				 (instance, parameters) =>
				 {
					 parameters.First(p => p.ParameterName == "@PlayerID").Value = instance.PlayerID;
					 parameters.First(p => p.ParameterName == "@HardwareKey").Value = instance.HardwareKey;
					 parameters.First(p => p.ParameterName == "@PrimaryMacAddress").Value = instance.PrimaryMacAddress;
				 };
		}

		private class PlayerVariableDataObject : BaseDataObject
		{
			private const string tableName = "CorePlayerVariables";
			/// <summary>
			/// Maps each column name to its ordinal in SelectSql's result, filled by
			/// PopulateSelectCache; Read sizes its buffer from this count.
			/// </summary>
			private static readonly Dictionary<string, int> selectColumnCache = new Dictionary<string, int>();
			private static readonly string[] columns = new[] 
            {  
                "PlayerVariableID", 
                "Name", 
                "Value" 
            };

			internal static readonly string SelectSql;
			internal const string UpdateSql = @"insert or replace into CorePlayerVariables (
                                                    PlayerVariableID, Name, Value ) values (
                                                    @PlayerVariableID, @Name, @Value )";

			internal static readonly Func<IDataRecord, PlayerVariableDataObject> Read = record =>
			{
				// GetValues copies the row into the buffer, then each property is taken by its
				// cached ordinal rather than by name.
				object[] values = new object[selectColumnCache.Count];
				record.GetValues(values);

				return new PlayerVariableDataObject
				{
					PlayerVariableID = values.GetValue<Guid>(selectColumnCache["PlayerVariableID"]),
					Name = values.GetValue<string>(selectColumnCache["Name"]),
					Value = values.GetValue<string>(selectColumnCache["Value"]),
				};
			};

			public static readonly Func<PlayerVariableDataObject, IDalc, IEnumerable<IDbDataParameter>> GenerateParameters =
				(instance, dalc) => new List<IDbDataParameter>
                {
                    dalc.CreateInParameter("@PlayerVariableID", DbType.Guid),
                    dalc.CreateInParameter("@Name", DbType.String),
                    dalc.CreateInParameter("@Value", DbType.String),
                };

			public static readonly Action<PlayerVariableDataObject, IList<IDbDataParameter>> FillParameters =
				 (instance, parameters) =>
				 {
					 parameters.First(p => p.ParameterName == "@PlayerVariableID").Value = instance.PlayerVariableID;
					 parameters.First(p => p.ParameterName == "@Name").Value = instance.Name;
					 parameters.First(p => p.ParameterName == "@Value").Value = instance.Value;
				 };

			internal Guid PlayerVariableID { get; set; }

			internal string Name { get; set; }

			internal string Value { get; set; }

			static PlayerVariableDataObject()
			{
				// Runs before SelectSql or Read is first used, so the statement and ordinals are
				// ready for Load's query.
				PopulateSelectCache(columns, tableName, ref selectColumnCache, ref SelectSql);
			}
		}
	}
}
